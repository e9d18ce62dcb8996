/*
 * Holds the identity of one connected client, parsed from a pipe-delimited string. The
 * four-argument constructor stores a one-based number and the list code, then calls Init, which
 * stamps the time and session and fills the user, client and organisation fields.
 */
using System;

namespace FileServer
{
    public class AClientInfo
    {
        public bool isConnect()
        {
            return true; 
        }

        public string ListCode = "";
        public string KEY = "";
        public string sClientID = "";
        public string sClientName = "";
        public string sClientIP = "";

        public string sUserName = "";
        public string sUserID = "";
        public string sUserCode = "";

        public string sOrgName = "";
        public string sOrgID = "";
        public string sDepartName = "";
        public string sDepartID = "";
        public DateTime InitTime = DateTime.Now;

        /// <summary>
        /// Defaults to 1; the four-argument constructor stores io + 1, so io 0 gives 1.
        /// </summary>
        public int IdNo = 1;

        public string sessionID = string.Empty;

        public AClientInfo()
        {
        }

        /// <summary>
        /// Init resets InitTime and sessionID on every call, even when the string has too few parts
        /// to fill any field.
        /// </summary>
        public void Init(string val,string sessionID)
        {
            InitTime = System.DateTime.Now;
            this.sessionID = sessionID;
            string[] fsVals = val.Split('|');
            // Twelve or more parts skip part 0 and read parts 1 to 11, and any parts after that
            // are ignored. Exactly eleven parts read parts 0 to 10, so an eleven-part string
            // starting with "k|" gives KEY "k". Fewer than eleven parts leave every field
            // unchanged.
            if (fsVals.Length >= 12)
            {
                KEY = fsVals[1];
                sUserID = fsVals[2];
                sUserCode = fsVals[3];
                sUserName = fsVals[4];
                sClientID = fsVals[5];
                sClientName = fsVals[6];
                sClientIP = fsVals[7];


                sOrgID = fsVals[8];
                sOrgName = fsVals[9];
                sDepartID = fsVals[10];
                sDepartName = fsVals[11];
            }
            else if (fsVals.Length == 11)
            {
                KEY = fsVals[0];
                sUserID = fsVals[1];
                sUserCode = fsVals[2];
                sUserName = fsVals[3];
                sClientID = fsVals[4];
                sClientName = fsVals[5];
                sClientIP = fsVals[6];


                sOrgID = fsVals[7];
                sOrgName = fsVals[8];
                sDepartID = fsVals[9];
                sDepartName = fsVals[10];
            }
        }

        /// <summary>
        /// IdNo and ListCode are set before Init runs, and Init never touches them, so their values
        /// survive the parse.
        /// </summary>
        public AClientInfo(string val, int io, string listCode,string sessionID)
        {
            IdNo = io + 1;

            ListCode = listCode;
            Init(val, sessionID);
        }

    }
}
