using System.Text;

namespace SMBLib.NetBios
{
    public static class NetBiosUtils
    {
        /// <summary>
        /// The longest name NetBIOS keeps: 16 bytes, the last one being the service suffix.
        /// </summary>
        public const int MaxNameLength = 15;

        private const string InvalidCharacters = "\\/:*?\"<>|";

        /// <summary>
        /// Returns pName without the characters NetBIOS names may not hold (\ / : * ? " < > | and
        /// control characters), cut to 15 characters. Letters keep their case and accents.
        /// </summary>
        public static string GetValidNameForNetBios(string pName)
        {
            if (pName == null)
            {
                return string.Empty;
            }
            StringBuilder vResult = new StringBuilder(pName.Length);
            foreach (char vChar in pName.Trim())
            {
                if (!char.IsControl(vChar) && InvalidCharacters.IndexOf(vChar) < 0)
                {
                    vResult.Append(vChar);
                }
            }
            string vName = vResult.ToString().Trim();
            return vName.Length > MaxNameLength ? vName.Substring(0, MaxNameLength) : vName;
        }
    }
}
