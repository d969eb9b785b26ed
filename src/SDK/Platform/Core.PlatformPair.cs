/*
 * Holds a key and object-name pair, and creates paired objects from a type name at run time.
 */
using System;

namespace SOLNOTEC.SDK.Platform
{
    public class PlatformPair
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public PlatformPair(string key, string objectName)
        {
            Key = key;
            Object = objectName;
        }

        private string dKey;
        public string Key
        {
            get { return dKey; }
            set { dKey = value; }
        }

        private string dObject;
        public string Object
        {
            get { return dObject; }
            set { dObject = value; }
        }

        /// <summary>
        /// Instantiate the correct type of paired object.
        /// </summary>
        public static object CreatePairedObject(string domain, CPLLCSDKPlatform owner, BaseClass.SOLNOTECBaseDevice device, bool testing = false)
        {
            // The type name is "SOLNOTEC.SDK." plus the domain, and the type needs a public
            // constructor taking owner, device and testing.
            var objectName = "SOLNOTEC.SDK." + domain;
            var t = Type.GetType(objectName);
            if (t != null)
                return Activator.CreateInstance(t, owner, device, testing);
            // Type.GetType without an assembly name searches only the calling assembly and
            // mscorlib, so the other loaded assemblies are scanned too; the result is null if none
            // has the type.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if ((t = asm.GetType(objectName)) != null)
                    break;
            }
            if (t != null)
                return Activator.CreateInstance(t, owner, device, testing);
            return null;
        }
    }
}
