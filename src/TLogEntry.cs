/*
 * Immutable record of one log entry: a category, a timestamp, message text, and the source file
 * and line, all set once by the constructor.
 */
namespace VelroZa
{
    public struct TLogEntry
    {
        private uint mCategory;
        public uint Category { get { return mCategory; } }

        private uint mTimeStamp;
        public uint TimeStamp { get { return mTimeStamp; } }

        private string mMessage;
        public string Message { get { return mMessage; } }

        private string mFile;
        public string File { get { return mFile; } }
        
        private int mLine;
        public int Line { get { return mLine; } }

        /// <summary>
        /// Stores every argument unchanged, with no checks.
        /// </summary>
        public TLogEntry(uint aCategory, uint aTimeStamp, string aMessage, string aFile, int aLine)
        {
            mCategory = aCategory; mTimeStamp = aTimeStamp; mMessage = aMessage; mFile = aFile; mLine = aLine;
        }
    }
}
