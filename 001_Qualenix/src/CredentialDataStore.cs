/*
 * Keeps the saved SMB credentials in one shared in-memory list. The list is loaded once from the
 * Xamarin.Forms application properties as an XML string and written back whole after each add,
 * update or delete. Current creates the instance lazily, so the first access does the load. Reset
 * deletes the stored value and drops the instance, so the next access starts empty. Load and Save
 * catch every exception, log it, and answer an empty list or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Qualenix.Models;
using LibUtils;
using SMBLib.Client;
using Xamarin.Forms;

namespace Qualenix
{
	public class CredentialDataStore : IDataStore<SMBCredential>
	{
		private List<SMBCredential> m_Items;

		public const string KEY_CLIENTS_SETTINGS = "CREDENTIALS_SETTINGS";

		private static CredentialDataStore _current;

		CredentialDataStore()
		{
			m_Items = Load();
		}

		public static CredentialDataStore Current
		{
			get
			{
				if (_current == null)
				{
					_current = new CredentialDataStore();
				}

				return _current;
			}
		}

		public static async Task Reset()
		{
			if (Application.Current.Properties.ContainsKey(KEY_CLIENTS_SETTINGS))
			{
				Application.Current.Properties.Remove(KEY_CLIENTS_SETTINGS);
				await Application.Current.SavePropertiesAsync();
			}

			_current = null;
		}

		public void Clear()
		{
			// Empties memory only; the stored XML stays as it was until Save runs.
			m_Items.Clear();
		}

       

        public static List<SMBCredential> Load()
        {
            List<SMBCredential> vRet = new List<SMBCredential>();

            try
            {
                if (Application.Current.Properties.ContainsKey(KEY_CLIENTS_SETTINGS))
                {
                    vRet = (Application.Current.Properties[KEY_CLIENTS_SETTINGS] as string).XmlDeserializeFromString<List<SMBCredential>>();
                }
            }
            catch (Exception ex)
            {
				MyDebug.WriteLine($"EXQQ-{ex}");
            }

            return vRet;
        }

		public List<SMBCredential> GetCredentials()
		{
			// Returns the live list, so changes made by callers affect the store without being
			// saved.
			return m_Items;
		}

		private static User CreateDefaultUser()
		{
			return new User("guest", null, UserRight.Read)
			{
				//NOTE: De preference on genere un raw quand l'utilisateur est 'Invite', et non null
				Permissions = new List<DirectoryRight>(),
                IsActivated = false
            };
		}

		public async Task<bool> Save()
		{
			bool vRet = false;

			try
			{
				if (m_Items != null)
				{
					Application.Current.Properties[KEY_CLIENTS_SETTINGS] = m_Items.XmlSerializeToString();
					await Application.Current.SavePropertiesAsync();
					vRet = true;
				}
			}
			catch (Exception ex)
			{
				MyDebug.WriteLine($"EXSS-{ex}");
			}

			return vRet;
		}

		public async Task<bool> AddItemAsync(SMBCredential item)
		{
			m_Items.Add(item);
			await Save();

			return true;
		}

		public async Task<bool> UpdateItemAsync(SMBCredential item)
		{
			var oldItem = m_Items.Where((SMBCredential arg) =>
				arg.ID.Equals(item.ID)).FirstOrDefault();
			// Removes the entry with the same ID and appends the new one, so an updated credential
			// moves to the end; when no ID matches, nothing is removed and the item is simply
			// added.
			m_Items.Remove(oldItem);
			m_Items.Add(item);

			await Save();

			return true;
		}

		public async Task<bool> DeleteItemAsync(Guid pId)
		{
			var oldItem = m_Items.Where((SMBCredential arg) =>
				arg.ID.Equals(pId)).FirstOrDefault();
			// When no ID matches, nothing is removed, but the list is still saved and true is
			// returned.
			m_Items.Remove(oldItem);

			await Save();

			return true;
		}

		public Task<SMBCredential> GetItemAsync(Guid pID)
		{
			// Answers null when no credential has that ID.
			return Task.FromResult(m_Items.FirstOrDefault(s => s.ID.Equals(pID)));
		}

		public async Task<IEnumerable<SMBCredential>> GetItemsAsync(bool forceRefresh = false)
		{
			if (forceRefresh)
			{
				// Reloading replaces the in-memory list with the stored one, which drops changes
				// not yet saved.
				m_Items = Load();
			}

			return m_Items;
		}

		public bool Validate(SMBCredential pSMBCredential, out string pError)
		{
			pError = null;

            // DeviceName is the only field checked; a blank or whitespace-only name fails with the
            // localized message, and on success pError stays null.
            if (string.IsNullOrWhiteSpace(pSMBCredential.DeviceName))
            {
                pError = Strings.LocalizedStrings.Instance["ERROR_DEVICE_EMPTY"];
                return false;
            }

			return true;
		}
	}
}
