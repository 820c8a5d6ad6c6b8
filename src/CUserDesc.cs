/*
 * Holds a mutable user record made of a one-byte prefix, a 32-bit key and a string alias, with a
 * member-wise copy constructor and value equality over all three fields.
 */
using System;

namespace VelroZa
{
    public class CUserDesc : IEquatable<CUserDesc>
    {
        private byte m_Prefix;

        public byte Prefix
        {
            get { return m_Prefix; }
            set { m_Prefix = value; }
        }
        private uint m_Key;

        public uint Key
        {
            get { return m_Key; }
            set { m_Key = value; }
        }
        private string m_Alias;

        public string Alias
        {
            get { return m_Alias; }
            set { m_Alias = value; }
        }

        public CUserDesc(byte aPrefix, uint aKey, string aAlias)
        {
            Prefix = aPrefix; Key = aKey; Alias = aAlias;
        }

        public CUserDesc() { }

        /// <summary>
        /// Copies each field from aOther, so aOther must not be null.
        /// </summary>
        public CUserDesc( CUserDesc aOther )
        {
            Prefix = aOther.Prefix; Key = aOther.Key; Alias = aOther.Alias;
        }

        #region IEquatable<CUserDesc> Members

        /// <summary>
        /// Returns false for a null argument; Alias is compared by string content, and two null
        /// aliases count as equal.
        /// </summary>
        public bool Equals(CUserDesc other)
        {
            return other != null && other.Prefix == Prefix && other.Key == Key && other.Alias == Alias;
        }

        #endregion
    }
}
