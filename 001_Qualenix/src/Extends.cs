using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Serialization;
using LibUtils;
using Xamarin.Forms;

namespace Qualenix
{
    /// <summary>
    /// Extension methods and constants shared by the app.
    /// </summary>
    public static class Extends
    {
        /// <summary>
        /// 1970-01-01: the date of an entry whose date is unknown.
        /// </summary>
        public static readonly DateTime First1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public enum IPClass
        {
            ClassA,
            ClassB,
            ClassC,
            ClassD,
            ClassE,
        }

        /// <summary>
        /// A size in bytes as a short text, e.g. 1536 gives "1.5 KB".
        /// </summary>
        public static string SizeToDisplaySize(long pSize)
        {
            return SizeToDisplaySize((double)pSize);
        }

        public static string SizeToDisplaySize(double pSize)
        {
            string[] vUnits = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            while (Math.Abs(pSize) >= 1024 && i < vUnits.Length - 1)
            {
                pSize /= 1024;
                i++;
            }
            return string.Format("{0:0.#} {1}", pSize, vUnits[i]);
        }

        /// <summary>
        /// The address as text; an IPv4 address mapped into IPv6 is written as IPv4.
        /// </summary>
        public static string ToStringIP(this IPAddress pAddress)
        {
            return pAddress.IsIPv4MappedToIPv6 ? pAddress.MapToIPv4().ToString() : pAddress.ToString();
        }

        /// <summary>
        /// The class of an IPv4 address by its first byte (A: 0-127, B: 128-191, C: 192-223, D: 224-239, E: 240-255).
        /// </summary>
        public static IPClass GetClassfulMaskbits(this IPAddress pAddress)
        {
            byte vFirst = pAddress.MapToIPv4().GetAddressBytes()[0];
            return vFirst < 128 ? IPClass.ClassA : vFirst < 192 ? IPClass.ClassB : vFirst < 224 ? IPClass.ClassC : vFirst < 240 ? IPClass.ClassD : IPClass.ClassE;
        }

        /// <summary>
        /// True for the IPv4 private ranges 10.0.0.0/8, 172.16.0.0/12 and 192.168.0.0/16.
        /// </summary>
        public static bool IsPrivateAddress(this IPAddress pAddress)
        {
            if (pAddress.IsIPv4MappedToIPv6)
                pAddress = pAddress.MapToIPv4();
            if (pAddress.AddressFamily != AddressFamily.InterNetwork)
                return false;
            byte[] b = pAddress.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] < 32) || (b[0] == 192 && b[1] == 168);
        }

        /// <summary>
        /// The object as XML (XmlSerializer of its own type); null gives null.
        /// </summary>
        public static string XmlSerializeToString(this object pObject)
        {
            if (pObject == null)
                return null;
            using (var vWriter = new StringWriter())
            {
                new XmlSerializer(pObject.GetType()).Serialize(vWriter, pObject);
                return vWriter.ToString();
            }
        }

        /// <summary>
        /// Reads what XmlSerializeToString wrote; null or empty text gives default(T).
        /// </summary>
        public static T XmlDeserializeFromString<T>(this string pXml)
        {
            if (string.IsNullOrEmpty(pXml))
                return default(T);
            using (var vReader = new StringReader(pXml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(vReader);
            }
        }

        /// <summary>
        /// The picture of a local file (a path or a content: URI); null for a directory.
        /// </summary>
        public static Task<ImageSource> GetImage(this FileSystemEntry pEntry)
        {
            if (pEntry.IsDirectory)
                return Task.FromResult<ImageSource>(null);
            if (pEntry.FullName.StartsWith("content:"))
                return Task.FromResult(ImageSource.FromStream(() => App.AndroidContext.ContentResolver.OpenInputStream(Android.Net.Uri.Parse(pEntry.FullName))));
            return Task.FromResult(ImageSource.FromFile(pEntry.FullName));
        }

        /// <summary>
        /// What the video player opens for a local file (VideoView.SetVideoPath takes a path or a URI); null
        /// for a directory.
        /// </summary>
        public static Task<string> GetVideoFile(this FileSystemEntry pEntry)
        {
            return Task.FromResult(pEntry.IsDirectory ? null : pEntry.FullName);
        }
    }
}
