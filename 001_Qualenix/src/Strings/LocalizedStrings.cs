/*
 * Loads the embedded XML string table and serves localized text by key. LoadResources parses the
 * resource and, for each keyed entry, picks the child element named by Settings.LanguageCodeISO,
 * falling back to "en". It expands %%key%% references and merges the result under a lock into two
 * shared observable collections: one of key/value strings, and one mapping every language element
 * name to a display name. The indexer and the STRINGS and ALL_LANGS properties read those same
 * static collections, so lookups return "#key" placeholders until a load has succeeded.
 * IsInitialized reports whether the last load finished.
 */
using Qualenix.Services;
using Qualenix.Utils;
using LibUtils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml;

namespace Qualenix.Strings
{
	public class LocalizedStrings
	{
		/// <summary>
		/// Created with the class; every instance reads the same static collections, so this
		/// instance is only a handle to them.
		/// </summary>
		private static LocalizedStrings _Instance = new LocalizedStrings();
		private static MyLanguageObservableCollection _STRINGS_OBS = new MyLanguageObservableCollection();
		/// <summary>
		/// Languages found in the file: Key is the element name such as "en", Value is its native
		/// display name.
		/// </summary>
		private static MyLanguageObservableCollection _STRINGS_LANG_OBS = new MyLanguageObservableCollection();

		/// <summary>
		/// Serializes the rebuild in LoadResources with lookups through the indexer.
		/// </summary>
		private static object _Lock = new Object();

		public static bool IsInitialized = false;

		public static LocalizedStrings Instance
		{
			get
			{
				return _Instance;
			}
		}

		/// <summary>
		/// Key lookups scan the list and take the first non-null item with an ordinally equal key,
		/// so duplicate keys resolve to the earliest one. AddOrUpdate changes Value on an existing
		/// item instead of replacing it, which keeps the same object and raises its Value change
		/// notification.
		/// </summary>
		public class MyLanguageObservableCollection : MyObservableCollection<OneLocalizedStrings>
		{
			public void AddOrUpdate(OneLocalizedStrings p)
			{
				var v = this.FirstOrDefault(a => a != null && a.Key == p.Key);
				if (v != null)
				{
					v.Value = p.Value;
				}
				else
				{
					base.Add(p);
				}
			}

			public bool ContainsKey(string key)
			{
				return this.FirstOrDefault(a => a != null && a.Key == key) != null;
			}

			public OneLocalizedStrings this[string key]
			{
				get
				{
					return this.FirstOrDefault(a => a != null && a.Key == key);
				}
			}
		}

		/// <summary>
		/// Returns true only when reading, parsing and merging all completed. Any exception is
		/// logged and false is returned; a failure while parsing leaves the shared collections as
		/// they were.
		/// </summary>
		public static bool LoadResources()
		{
			bool vRet = false;
			try
			{
				XmlDocument vXmlDoc = new XmlDocument();

				using (var vStream = ResourcesUtils.GetResourceStream("Strings.strings.xml"))
				{
					vXmlDoc.Load(vStream);
				}

				var vCodeISO = Settings.LanguageCodeISO;

				lock (_Lock)
				{
					var vTempStringsObs = new List<OneLocalizedStrings>();
					var vTempLangObs = new List<OneLocalizedStrings>();

					// The last top-level node is the root element, after any XML declaration; each
					// non-comment child of it is one string entry.
					var vCodesNodes = vXmlDoc.ChildNodes.Cast<XmlNode>().LastOrDefault().ChildNodes.Cast<XmlNode>().Where(a => a.NodeType != XmlNodeType.Comment).ToList();
					Dictionary<string, bool> vAllLang = new Dictionary<string, bool>();

					foreach (var vItemNode in vCodesNodes)
					{
						var vKey = vItemNode.Attributes.Cast<XmlAttribute>().FirstOrDefault(a => a.Name == "key");

						// Entries without a non-empty key attribute are skipped.
						if (vKey != null && !String.IsNullOrEmpty(vKey.Value))
						{
							var vKeyParam = vKey.Value;
							var vXmlNodesList = vItemNode.ChildNodes.Cast<XmlNode>().Where(a => a.NodeType != XmlNodeType.Comment).ToList();

							var vXmlNodeSelected = vXmlNodesList.FirstOrDefault(a => a.Name == vCodeISO);
							if (vXmlNodeSelected == null)
							{
								//not installed language
								vXmlNodeSelected = vXmlNodesList.FirstOrDefault(a => a.Name == "en");
							}

							// If neither the configured language nor "en" exists for a key, the
							// selected node is null here, InnerText throws and the whole load
							// returns false.
							var vValue = vXmlNodeSelected.InnerText;

							//keep all languages of the xml file
							foreach (var vXmlNode in vXmlNodesList)
							{
								// Collects every element name seen under any entry, so the
								// language list is the union across all keys, not only languages
								// that cover every string.
								vAllLang[vXmlNode.Name] = true;
							}

							vTempStringsObs.Add(new OneLocalizedStrings(vKeyParam, vValue));
						}
					}



					// Replaces each %%NAME%% with the value of entry NAME, or "#NAME" when no such
					// key exists; e.g. "Open %%APP%%" with APP = "Files" becomes "Open Files".
					// Entries are processed in file order, so a referenced entry that itself holds
					// %%...%% is inserted already expanded only if it appears earlier.
					foreach (var vOne in vTempStringsObs)
					{
						if (vOne.Value != null && vOne.Value.Contains("%%"))
						{
							vOne.Value = Regex.Replace(vOne.Value, @"%%(.+?)%%", new MatchEvaluator((Match a) =>
							{
								var vKey = a.Groups[1].Value;
								var vNew = vTempStringsObs.FirstOrDefault(b => b.Key == vKey);
								if (vNew != null)
								{
									return vNew.Value;
								}

								return String.Format("#{0}", vKey);
							}));
						}
					}

					foreach (var vKvPair in vAllLang)
					{
						string vNativeName = vKvPair.Key;

						try
						{
							// The display name is the culture's native name with its first letter
							// upper-cased; an unknown culture code, or an empty native name,
							// throws and the raw code is kept.
							vNativeName = new CultureInfo(vKvPair.Key).NativeName;
							vNativeName = vNativeName.Substring(0, 1).ToUpper() + vNativeName.Substring(1);
						}
						catch (Exception)
						{
						}
						vTempLangObs.Add(new OneLocalizedStrings(vKvPair.Key, vNativeName));
					}

					//update values one by one
					foreach (var vTempOneStr in vTempStringsObs)
					{
						_STRINGS_OBS.AddOrUpdate(vTempOneStr);
					}

					foreach (var vTemp in vTempLangObs)
					{
						_STRINGS_LANG_OBS.AddOrUpdate(vTemp);
					}

					vTempStringsObs.Clear();
					vTempLangObs.Clear();
				}
				vRet = true;
			}
			catch (Exception ex)
			{
				MyDebug.WriteLine("EX-54vfd564f:{0}", ex);
			}

			// Set on both paths, so a failed reload reports false even if strings from an earlier
			// load remain.
			IsInitialized = vRet;

			return vRet;
		}

		public MyObservableCollection<OneLocalizedStrings> ALL_LANGS
		{
			get
			{
				return _STRINGS_LANG_OBS;
			}
		}

		public MyObservableCollection<OneLocalizedStrings> STRINGS
		{
			get
			{
				return _STRINGS_OBS;
			}
		}

		/// <summary>
		/// Reads under the lock and returns "#KEY" when the key is unknown or nothing has been
		/// loaded yet, e.g. this["ERR_X"] gives "#ERR_X".
		/// </summary>
		public string this[string key]
		{
			get
			{
				string vRet = null;
				lock (_Lock)
				{
					OneLocalizedStrings vOne = _STRINGS_OBS.FirstOrDefault(a => a.Key == key);
					if (vOne != null)
					{
						vRet = vOne.Value;
					}
					else
					{
						vRet = String.Format("#{0}", key);
					}
				}
				return vRet;
			}
		}
	}
}
