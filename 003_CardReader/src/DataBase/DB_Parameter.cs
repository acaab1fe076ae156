using System;


namespace CardReader.DataBase
{
  /// <summary>
  /// single parameter for in- and output
  /// </summary>
  public class DB_Parameter
  {

    public string Name { get; set; }

    /// <summary>
    /// The value sent as input, or the initial value for an output parameter.
    /// </summary>
    public Object ParameterWert { get; set; }


  }


}
