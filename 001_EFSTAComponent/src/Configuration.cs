/*
 * Binds a configuration section with an optional name, defaulting to "efsta", and a required
 * restapi value that Component.Configure turns into the service URI.
 */
using System;
using System.Configuration;

namespace EFSTAComponent
{
    public class Configuration : ConfigurationSection
    {
        [ConfigurationProperty("name", DefaultValue = "efsta", IsRequired = false)]
        public String ComponentName { get { return base["name"] as String; } set { base["name"] = value; } }

        [ConfigurationProperty("restapi", DefaultValue = "", IsRequired = true)]
        public String RestAPI { get { return base["restapi"] as String; } set { base["restapi"] = value; } }
    }
}
