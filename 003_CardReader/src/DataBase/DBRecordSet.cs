/*
 * Holds one result row as a column-name-to-value dictionary and reads it back raw, as text, as
 * long, int, decimal or DateTime with fallback values, or copied by reflection into an object's
 * writable properties. Values must be set before any reader, ToString or Clone runs, since each
 * uses the dictionary directly; Clone copies the entries into a new dictionary but shares the
 * value objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;



namespace CardReader.DataBase
{
  /// <summary>
  /// represents a datarow or entry in a datatable
  /// </summary>
  public class DBRecordSet:ICloneable
  {

    private Dictionary<string, object> _Values ;


    public void FillObject<T>(T tofill)
    {

      
      Type objt=typeof(T);

      if (tofill == null)
      {
        tofill = (T)Activator.CreateInstance(objt);
      
      }

      PropertyInfo[] prop = objt.GetProperties();

      foreach( PropertyInfo pr in prop)
      {

        // Column and property names are matched case-insensitively through ToUpper and the first
        // match wins; a null or DBNull value leaves the property unchanged.
        object val = Values.Where(x => x.Key.ToUpper() == pr.Name.ToUpper()).Select(x => x.Value).FirstOrDefault();

        if(val!=null && pr.CanWrite && val!=DBNull.Value)
        {
          try
          {
            // A value whose type the property cannot take makes SetValue throw, and the catch
            // leaves only that property as it was.
            pr.SetValue(tofill, val, null);
          }
          catch (Exception)
          {

          
          }
          
        }
      
      }

    }



    public Dictionary<string, object> Values
    {
      get { return _Values; }
      set { _Values = value; }
    }

    public object GetObjectValue(string FieldName)
    {

      object val;

      if (Values.TryGetValue(FieldName, out val) == false)
        return null;
      else
        return val;


    }


    public string GetValue(string FieldName)
    {

      object val;

      // A missing key and a null value both give an empty string.
      if (Values.TryGetValue(FieldName, out val) == false)
        return String.Empty;
      else
        if (val == null)
          return String.Empty;
        else
          return val.ToString();


    }


    public override string ToString()
    {
      string ret = string.Empty;

      foreach (KeyValuePair<string, object> entry in _Values)
      {

        ret += entry.Key + ":" + entry.Value + " ";

      }

      return ret;
    }

    public long GetLongFromRecord(string key)
    {
      long i;

      object entry = GetObjectValue(key);

      // A missing key, null or unparsable text gives 0; e.g. a stored 12.5 gives 0 because its
      // text is not an integer.
      if (entry == null)
        return 0;

      else if (!Int64.TryParse(entry.ToString(), out i))
        return 0;

      else
        return i;


    }

    public int GetIntFromRecord(string key)
    {
      int i;

      object entry = GetObjectValue(key);

      if (entry == null)
        return 0;

      else if (!Int32.TryParse(entry.ToString(), out i))
        return 0;

      else
        return i;


    }

    public decimal GetDecimalFromRecord(string key)
    {
      decimal i;

      object entry = GetObjectValue(key);

      if (entry == null)
        return 0;

      else if (!decimal.TryParse(entry.ToString(), out i))
        return 0;

      else
        return i;


    }

    public DateTime GetDateTimeFromRecord(string key)
    {

      object entry = GetObjectValue(key);
      // Only a value that already is a DateTime is returned; anything else, even date text, falls
      // back to 1900-01-01.
      DateTime ret = new DateTime(1900, 1, 1);

      if (entry != null)
        try
        {
          ret = (DateTime)entry;
        }
        catch (Exception ex)
        {

          string Error = ex.Message;
        }

      return ret;


    }

    #region ICloneable-Member

    public object Clone()
    {
      DBRecordSet clone = new DBRecordSet();

      clone.Values = new Dictionary<string, object>();

      foreach (KeyValuePair<string, object> entry in _Values)
      {

        clone.Values.Add(entry.Key, entry.Value);

      }


      return clone;
      
    }

    #endregion
  }
}
