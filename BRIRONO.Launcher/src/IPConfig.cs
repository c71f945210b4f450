/*
 * Data holders for a list of Domain entries, each a pair of IPType and IIP strings. IPConfig
 * starts with an empty list, so Domains is non-null until a caller assigns null.
 */
using System;
using System.Collections.Generic;

namespace BRIRONO.Launcher
{
    public class Domain
    {
        public Domain()
        {
        }
        public string IPType;
        public string IIP;
    }

    [Serializable]
    public class IPConfig
    {
        private List<Domain> mDomains;
        public IPConfig()
        {
            Domains = new List<Domain>();
        }
        public List<Domain> Domains
        {
            get { return mDomains; }
            set { mDomains = value; }
        }
    }
}
