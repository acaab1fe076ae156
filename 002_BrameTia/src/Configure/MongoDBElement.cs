using System;
using System.Configuration;

namespace BrameTia.Configure
{
    /// <summary>
    /// Where a component (rks) finds its MongoDB server: &lt;mongodb host="..." port="..." user="..." password="..." /&gt;.
    /// Without user and password no credentials are sent.
    /// </summary>
    public class MongoDBElement : ConfigurationElement
    {
        [ConfigurationProperty("host", DefaultValue = "127.0.0.1", IsRequired = false)]
        public String Host { get { return base["host"] as String; } set { base["host"] = value; } }

        [ConfigurationProperty("port", DefaultValue = 27017, IsRequired = false)]
        public int Port { get { return (int)base["port"]; } set { base["port"] = value; } }

        [ConfigurationProperty("user", DefaultValue = "", IsRequired = false)]
        public String User { get { return base["user"] as String; } set { base["user"] = value; } }

        [ConfigurationProperty("password", DefaultValue = "", IsRequired = false)]
        public String Password { get { return base["password"] as String; } set { base["password"] = value; } }
    }
}
