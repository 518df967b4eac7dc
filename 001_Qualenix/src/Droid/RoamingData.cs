using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Qualenix.Services;
using Xamarin.Forms;

namespace Qualenix.Droid
{
    /// <summary>
    /// The stored settings (Settings.DicoSettings) as text, for the cloud backup: each value is written as its
    /// type name and its JSON on two lines, so SetString gives it back with its type.
    /// </summary>
    public class RoamingData
    {
        public static RoamingData Current { get; } = new RoamingData();

        /// <summary>
        /// The stored settings. The backup service runs the agent in a process that may show no page, so the app
        /// is then set up first, as the receivers do (ServiceBoot, TaskerReceiver).
        /// </summary>
        static IDictionary<string, object> Stored
        {
            get
            {
                if (!Forms.IsInitialized) Forms.Init(App.AndroidContext, null);
                if (Application.Current == null) Application.SetCurrentApplication(new App("useless"));
                return Settings.DicoSettings;
            }
        }

        public IDictionary<string, string> All
        {
            get
            {
                return Stored.Where(a => a.Value != null)
                    .ToDictionary(a => a.Key, a => a.Value.GetType().AssemblyQualifiedName + "\n" + JsonConvert.SerializeObject(a.Value));
            }
        }

        /// <summary>
        /// Stores one value read from All, except the trial state, and saves the settings. Only the types settings
        /// hold (primitives, strings, Guid, DateTime) are read back; any other value is stored as the text it came as.
        /// </summary>
        public void SetString(string pKey, string pValue)
        {
            int vIndex = pValue?.IndexOf('\n') ?? -1;
            Type vType = vIndex > 0 ? Type.GetType(pValue.Substring(0, vIndex)) : null;
            if (vType != null && !vType.IsPrimitive && vType != typeof(string) && vType != typeof(Guid) && vType != typeof(DateTime))
                vType = null;
            IDictionary<string, object> vStored = Stored;
            // A backup carries no purchase: the trial state stays the one of this phone (its setter saves the settings).
            bool vIsLairt = Settings.IsLairt;
            vStored[pKey] = vType != null ? JsonConvert.DeserializeObject(pValue.Substring(vIndex + 1), vType) : pValue;
            Settings.IsLairt = vIsLairt;
        }
    }
}
