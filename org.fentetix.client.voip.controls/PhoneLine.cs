using System;
using org.fentetix.voip;

namespace org.fentetix.client.voip.controls
{
	/// <summary>What a phone line is doing.</summary>
	public enum PhoneLineState { Free, Dialing, Ringing, Connected }

	/// <summary>
	/// One line of the phone, kept up to date from the engine's call states. The manager hands
	/// every state event to every line; a line takes the state of its own call, and from any event
	/// whether it is the selected call. Changed is raised on the engine's thread.
	/// </summary>
	public class PhoneLine
	{
		private readonly int myLineNo;
		private PhoneLineState myState = PhoneLineState.Free;
		private string myRemoteName = string.Empty;
		private bool mySelected = false;
		private bool myNewIncomingCall = false;

		public event EventHandler Changed;

		public PhoneLine(int lineNo)
		{
			myLineNo = lineNo;
		}

		public int LineNo { get { return myLineNo; } }
		public bool IsMyConferenceLine { get; set; }
		public PhoneLineState LineState { get { return myState; } }
		/// <summary>The far end: the extension or user after the protocol, "IAX2/bob" giving "bob".</summary>
		public string RemoteName { get { return myRemoteName; } }
		public bool Selected { get { return mySelected; } }
		public bool CanBeHungUp { get { return myState != PhoneLineState.Free; } }
		public bool NewIncomingCallDetected { get { return myNewIncomingCall; } }

		public void ResetNewIncomingCallFlag()
		{
			myNewIncomingCall = false;
		}

		public void ParseLineState(int lineNo, IAX_CallState state, int selectedCall, string remoteName)
		{
			bool changed = mySelected != (selectedCall == myLineNo);
			mySelected = selectedCall == myLineNo;
			if (lineNo == myLineNo)
			{
				int bits = (int)state;
				PhoneLineState newState =
					bits == (int)IAX_CallState.IAX_STATE_AVAILABLE || (bits & (int)IAX_CallState.CallStateTransfer) != 0 ? PhoneLineState.Free
					: (bits & (int)IAX_CallState.CallStateComplete) != 0 ? PhoneLineState.Connected
					: (bits & (int)IAX_CallState.CallStateRinging) != 0 ? PhoneLineState.Ringing
					: PhoneLineState.Dialing;
				if (newState == PhoneLineState.Ringing && myState != PhoneLineState.Ringing)
					myNewIncomingCall = true;
				if (newState == PhoneLineState.Free)
					IsMyConferenceLine = false;
				string name = remoteName ?? string.Empty;
				int slash = name.IndexOf('/');
				name = slash < 0 ? name : name.Substring(slash + 1).Split('/')[0];
				changed |= newState != myState || name != myRemoteName;
				myState = newState;
				myRemoteName = newState == PhoneLineState.Free ? string.Empty : name;
			}
			if (changed && Changed != null)
				Changed(this, EventArgs.Empty);
		}

		public override string ToString()
		{
			return "Line " + myLineNo + " " + myState + (myRemoteName.Length > 0 ? " " + myRemoteName : "") + (mySelected ? " (selected)" : "");
		}
	}
}
