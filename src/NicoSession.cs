using System;
using System.Net;
using System.IO;
using System.Web;
using System.Runtime.Serialization.Formatters.Binary;

namespace Nico2RSSReader
{
    public class NicoSession
    {
        public CookieContainer Cookie;
        
        /// <summary>
        /// True only when the container holds at least one cookie for the site's top-level address.
        /// </summary>
        public bool HasSession
        {
            get
            {
                return (Cookie != null && Cookie.GetCookies(new Uri("http://www.nicovideo.jp/")).Count > 0);
            }
        }

        public NicoSession(CookieContainer cc)
        {
            this.Cookie = cc;
        }
        /// <summary>
        /// Used by LoadFrom, which fills Cookie right after.
        /// </summary>
        protected NicoSession() { }

        public void SaveTo(string path)
        {
            BinaryFormatter b = new BinaryFormatter();
            // FileMode.Create overwrites any existing file at this path.
            using (FileStream fs = new FileStream(path, FileMode.Create))
            {
                b.Serialize(fs, this.Cookie);
            }
        }

        /// <summary>
        /// Throws if the file is missing or does not hold a serialized CookieContainer.
        /// </summary>
        public static NicoSession LoadFrom(string path)
        {
            NicoSession session = new NicoSession();
            BinaryFormatter b = new BinaryFormatter();
            using (FileStream fs = new FileStream(path, FileMode.Open))
            {
                session.Cookie = (CookieContainer)b.Deserialize(fs);
            }

            return session;

        }
    }


}
