/*
 * Data holder for one Wi-Fi network: name, BSSID and signal strength, plus a flag that WifiUtils
 * sets when it is the connected network.
 */
namespace Qualenix.Utils
{
    public class WifiBox
    {
        public WifiBox() { }

        public WifiBox(string pSSID, string pBSSID, int pStrength)
        {
            SSID = pSSID;
            BSSID = pBSSID;
            Strength = pStrength;
        }

        public string SSID { get; set; }
        public string BSSID { get; set; }
        public int Strength { get; set; }
        public bool IsConnected { get; set; }
        public bool IsWhiteListed { get; set; }
    }
}
