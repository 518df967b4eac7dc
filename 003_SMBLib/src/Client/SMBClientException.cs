/*
 * Exception that carries an NTStatus, exposes it through ErrorNTStatus and puts it before the base
 * ToString text.
 */
namespace SMBLib.Client {
	using System;

	public class SMBClientException : Exception {
		NTStatus ErrorStatus;

		public SMBClientException(NTStatus pStatus) {
			ErrorStatus = pStatus;
		}
		public NTStatus ErrorNTStatus {
			get { return ErrorStatus; }
		}

		public override string ToString() {
			return string.Format("{0} : {1}", ErrorStatus, base.ToString());
		}
	}
}
