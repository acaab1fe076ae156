using CardReader.Interfaces;
using System;

namespace CardReader.Communication
{
    using CardReader.Helper;

    /// <summary>
    /// Grundlegende Klasse für das Erzeugen von DatenPaketen für die entsprechenden Devices von der DeviceKommunikation, Kommandos können auf zwei Arten angestoßen werden ->
    /// --> 1. GetCommand(Commando) -> Erhält ein Enum welches mit in die jeweiligen Unterklassen angelegt wird
    /// --> 2. oder einen Commandbyte Wert droeber dann aufgerufen wird.
    /// Antwort liefern zu bestimmten Kommando eine implementation oder übergabe des zugeörigen Enums dazu an
    /// --> GetResponseData(byte[]).
    /// siehe Unterklassen
    /// </summary>
    public abstract class CommandHelperBase
    {
        protected object[] _commonObjects;

        /// <summary>
        /// _CommandData and _commonObjects stay set until the next overload replaces them, so a
        /// later GetCommand(Command) call reuses the data from the previous call.
        /// </summary>
        protected byte[] _CommandData;

        protected byte[] _APDU;

        protected CRC_Calculator _CrcCalculator;

        protected ResponseData _RsDResponseData;

        protected bool _StatusChangeCommand = false;

        /// <summary>
        /// Antwort des Readers auswerten
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public abstract ResponseData GetResponseData(byte[] response, int responseLength);

        /// <summary>
        /// Ababildung für Vergabe der DeviceCommands
        /// </summary>
        /// <param name="Devicecommand"></param>
        /// <returns></returns>
        protected abstract byte[] getDeviceCommands(DeviceCommands Devicecommand);

        /// <summary>
        /// Abbildung für Vergabe von Commonly Commands
        /// </summary>
        /// <param name="Command"></param>
        /// <returns></returns>
        protected abstract byte[] getCommonCommand(Enum Command);

        /// <summary>
        /// Abbildung für Vergabe von Geräte Spezifischen Kommandos falls diese nicht wie bei Signotec
        /// Unter Device Command fallen. 
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        protected abstract byte[] GetDeviceSpecCommands(Enum command);

        /// <summary>
        /// Public Method - nimmt die Rückgaben eines Readers entgt und versucht diese in ein ResonseData Objekt zu deuten. Legt diese als _RsDResponseData ab.
        /// </summary>
        /// <param name="response">byte[] Aus einer Communication/DeviceCommunication (Reader's raw response, length is calculated in the function)</param>
        /// <returns>ResponseData</returns>
        public ResponseData GetResponseData(byte[] response)
        {
            // A null reply is turned into an ERROR result here, so subclasses never receive a null
            // response.
            if (response == null)
            {
                var retval = new ResponseData();
                retval.CommandState = ResponseStates.ERROR;
                this._RsDResponseData = retval;
                return retval;
            }
            // The parsed result is cached in _RsDResponseData as well as returned.
            this._RsDResponseData = this.GetResponseData(response, response.Length);
            return this._RsDResponseData;
        }

        protected ResponseData GetResponseData_OK()
        {
            return new ResponseData() { ResponseState = 1, CommandState = ResponseStates.OK };
        }

        /// <summary>
        /// A single zero byte serves as the placeholder "OK" command.
        /// </summary>
        protected byte[] GetCommand_OK()
        {
            return new byte[1];
        }

        /// <summary>
        /// Diese Methode ordnet Enum-Kommandos, wie sie bei der Kommunikation gesendet werden dem jeweiligen Gerät- und gerätespezifischem Kommando zu,
        /// basiert auf den Devicehelpern
        /// </summary>
        /// <param name="Command">Das Cardreader Interface verwendet allgemeingültige Commandos, welche zu den devicespezifischen Commands umgewandelt werden</param>
        /// <param name="Data">Zusatzdaten die beispielweise bei Schreibvorgängen anfallen</param>
        /// <returns>Liefert Byte[] mit Commandobyte[0] + Data</returns>
        public byte[] GetCommand(Enum Command, byte[] Data)
        {
            _CommandData = Data;
            return this.GetCommand(Command);
        }

        /// <summary>
        /// Diese Methode ordnet Enum-Kommandos, wie sie bei der Kommunikation gesendet werden dem jeweiligen Gerät- und gerätespezifischem Kommando zu,
        /// basiert auf den Devicehelpern
        /// </summary>
        /// <param name="Command">Das Cardreader Interface verwendet allgemeingültige Commandos, welche zu den devicespezifischen Commands umgewandelt werden</param>
        /// <param name="CommonObjects">Weitere Objekte/Daten die Allgemeingügtlig sind, wenn zB. der MaxCount durch die Anwendung verändert wird.</param>
        /// <returns>Liefert Byte[] mit Commandobyte[0] + Data</returns>
        public byte[] GetCommand(Enum Command, object[] CommonObjects)
        {
            this._commonObjects = CommonObjects;
            return this.GetCommand(Command);
        }

        /// <summary>
        /// Diese Methode ordnet Enum-Kommandos, wie sie bei der Kommunikation gesendet werden dem jeweiligen Gerät- und gerätespezifischem Kommando zu,
        /// basiert auf den Devicehelpern
        /// </summary>
        /// <param name="Command">Das Cardreader Interface verwendet allgemeingültige Commandos, welche zu den devicespezifischen Commands umgewandelt werden</param>
        /// <param name="Data">Zusatzdaten die beispielweise bei Schreibvorgängen anfallen</param>
        /// <param name="CommonObjects">Weitere Objekte/Daten die Allgemeingügtlig sind, wenn zB. der MaxCount durch die Anwendung verändert wird.</param>
        /// <returns>Liefert Byte[] mit Commandobyte[0] + Data</returns>
        public byte[] GetCommand(Enum Command, object[] CommonObjects, byte[] Data)
        {
            this._commonObjects = CommonObjects;
            this._CommandData = Data;
            return this.GetCommand(Command);
        }

        /// <summary>
        /// Diese Methode ordnet Enum-Kommandos, wie sie bei der Kommunikation gesendet werden dem jeweiligen Gerät- und gerätespezifischem Kommando zu,
        /// basiert auf den Devicehelpern
        /// </summary>
        /// <param name="Command">Das Cardreader Interface verwendet allgemeingültige Commandos, welche zu den devicespezifischen Commands umgewandelt werden</param>
        /// <returns>Liefert Byte[] mit Commandobyte[0] + Data</returns>
        public byte[] GetCommand(Enum Command)
        {
            // DeviceCommands values must match by exact type to be routed to getDeviceCommands;
            // every other enum goes to getCommonCommand. A null command returns null rather than a
            // packet.
            if (Command != null)
            {
                if (Command.GetType() == typeof(DeviceCommands))
                {
                    return this.getDeviceCommands((DeviceCommands)Command);
                }
                else
                {
                    return this.getCommonCommand(Command);
                }
            }
            else
                return null;
        }

        /// <summary>
        /// Setzt den Wert _StatusChangeCommand der von der DeviceCommunication verwendet
        /// wird um festzustellen, ... TERMCLOSE zb wenn nur Sende kommando
        /// </summary>
        public void SetStatusChangeStart()
        {
            _RsDResponseData = new ResponseData();
            this._StatusChangeCommand = true;
        }
    }
}
