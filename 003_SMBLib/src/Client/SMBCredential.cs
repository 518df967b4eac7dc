/*
 * Stores one device's SMB login and port settings and owns its own SMBClient. DeviceName, the
 * ports and Login raise PropertyChanged, with Login doing so under the name LoginForUI. Ports fall
 * back to 445 and 137 when they are not positive, and Domain and UserName are parsed from Login on
 * every read.
 */
namespace SMBLib.Client {
	using System;
	using System.ComponentModel;
	using System.Runtime.CompilerServices;

	public class SMBCredential : INotifyPropertyChanged {
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([CallerMemberName] string propertyName = "") {
			if (PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		Guid _ID;
		public Guid ID {
			get { return _ID; }
			set { _ID = value; }
		}

		string _DeviceName;

		string _Login;

		string _Password;

		bool _IsFavorite;

		string _IPAddressTemp;

		int _TCPPort;
		int _UDPPort;

		public SMBClient Client = new SMBClient();

		public SMBCredential() {
			ID = Guid.NewGuid();
			SetDefaultValues();
			TCPPort = 445;
			UDPPort = 137;
		}
		public void SetDefaultValues() {
			Login = "guest";
			Password = "";

		}
		/// <summary>
		/// Unlike the parameterless constructor, this one does not call SetDefaultValues, so a null
		/// login stays null while Password still reads as empty.
		/// </summary>
		public SMBCredential(string pDeviceName, string pLogin, string pPassword, int pTCPPort, int pUDPPort) {
			ID = Guid.NewGuid();
			DeviceName = pDeviceName;
			Login = pLogin;
			Password = pPassword;
			TCPPort = pTCPPort;
			UDPPort = pUDPPort;
		}

		public string DeviceName {
			get { return _DeviceName; }
			set { _DeviceName = value; OnPropertyChanged(); }
		}

		public string Login {
			get {
				return _Login;
			}
			set {
				// Assigning LoginForUI only raises PropertyChanged under that name, which makes
				// bindings to LoginForUI refresh whenever Login changes.
				_Login = LoginForUI = value;
			}
		}

		public string Password {
			get {
				if (_Password != null) {
					return _Password;
				}
				return string.Empty;
			}
			set { _Password = value; }
		}
		public bool IsFavorite {
			get { return _IsFavorite; }
			set { _IsFavorite = value; }
		}

		public string IPAddressTemp {
			get { return _IPAddressTemp; }
			set { _IPAddressTemp = value; }
		}

		public string LoginForUI {
			get { return Login; }
			set { OnPropertyChanged(); }
		}

		public SMBTransportType Transport {
			get { return SMBTransportType.DirectTCPTransport; }
		}

		public int TCPPort {
			get {
				// A zero or negative value, such as 0 passed to the second constructor, reads as
				// 445.
				if (_TCPPort > 0) {
					return _TCPPort;
				}
				return 445;
			}
			set {
				_TCPPort = value;
				OnPropertyChanged();
			}
		}

		public int UDPPort {
			get {
				if (_UDPPort > 0) {
					return _UDPPort;
				}
				return 137;
			}
			set {
				_UDPPort = value;
				OnPropertyChanged();
			}
		}

		public string Domain {
			get {
				if (Login != null) {
					// Splitting on either slash drops empty parts: CORP\alice gives CORP, while
					// alice or a\b\c give an empty domain.
					string[] lLoginSplit = Login.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
					if (lLoginSplit.Length == 2) {
						return lLoginSplit[0];
					}
				}
				return string.Empty;
			}
		}

		public string UserName {
			get {
				if (Login != null) {
					string[] lLoginSplit = Login.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
					// A bare name such as alice is returned whole, and three or more parts give an
					// empty string.
					if (lLoginSplit.Length == 2) {
						return lLoginSplit[1];
					} else if (lLoginSplit.Length == 1) {
						return lLoginSplit[0];
					}
				}
				return string.Empty;
			}
		}
	}
}
