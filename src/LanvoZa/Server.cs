using System;

namespace LanvoZa
{
    public class Server
    {
        public const string MAJOR_STRING = "1";
        public const string MINOR_STRING = "0";
        public const string BUILD_STRING = "0";
        public const string REVISION_STRING = "0";

        /// <summary>
        /// Every read returns a new Version 1.0.0.0.
        /// </summary>
        public static Version CurrentVersion
        {

            get { return new Version("1.0.0.0"); }
            private set
            {

            }
        }

    }
}
