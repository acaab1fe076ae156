using System;
using System.Configuration;
using BrameTia.Configure;

namespace RKSComponent
{
    /// <summary>
    /// The rks section of the service configuration, read by Component.Configure and
    /// ISignatureDevice.Initialize.
    /// </summary>
    public class Configuration : ConfigurationSection
    {
        [ConfigurationProperty("companyname", DefaultValue = "", IsRequired = false)]
        public String CompanyName { get { return base["companyname"] as String; } set { base["companyname"] = value; } }

        /// <summary>
        /// Empty: no signature device is set up.
        /// </summary>
        [ConfigurationProperty("cardreadername", DefaultValue = "", IsRequired = false)]
        public String CardReaderName { get { return base["cardreadername"] as String; } set { base["cardreadername"] = value; } }

        /// <summary>
        /// Base64 of the 32-byte AES key that encrypts the turnover counter.
        /// </summary>
        [ConfigurationProperty("aeskey", DefaultValue = "", IsRequired = false)]
        public String AESKey { get { return base["aeskey"] as String; } set { base["aeskey"] = value; } }

        [ConfigurationProperty("signaturepin", DefaultValue = "", IsRequired = false)]
        public String SignaturePIN { get { return base["signaturepin"] as String; } set { base["signaturepin"] = value; } }

        [ConfigurationProperty("certificateserviceprovider", DefaultValue = "", IsRequired = false)]
        public String CertificateServiceProvider { get { return base["certificateserviceprovider"] as String; } set { base["certificateserviceprovider"] = value; } }

        [ConfigurationProperty("mongodb", IsRequired = false)]
        public MongoDBElement MongoDB { get { return base["mongodb"] as MongoDBElement; } set { base["mongodb"] = value; } }
    }
}
