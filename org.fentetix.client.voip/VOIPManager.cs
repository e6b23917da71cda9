/*
 * Wraps the static VOIPWrapper phone layer in one shared VOIPManager that owns a list of PhoneLine
 * objects, one for each line number. InitializeVOIP subscribes to the wrapper's call-state and
 * text events. It then either queues a profile lookup for the logged-in user or goes straight to
 * InitializeIAX, which registers with the PBX and sets the caller ID. Each call-state event passes
 * through ProcessCallState, which tracks lines being hung up, keeps a single conference line and
 * hands the new state to every PhoneLine. The dialing methods build a dial string from the
 * username, secret, server address and an extension that may carry a prefix.
 */
using System;
using org.fentetix.voip;
using org.fentetix.lorretix;
using log4net;
using System.Reflection;
using org.fentetix.client.voip.controls;
using org.fentetix.lorretix.cmm;
using org.fentetix.client.common;
using System.Collections;
using System.Threading;
using org.fentetix.lorretix.dwm;
using org.fentetix.client.common.workItems;
using System.Windows.Forms;

namespace org.fentetix.client.voip
{
	public class VOIPManager
	{
		#region Logging
		private static readonly ILog myLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		#endregion

		// The PBX address comes from the appSettings entry voipServerAddress where one is given.
		static readonly string ASTERISK_SERVER_ADDRESS = System.Configuration.ConfigurationManager.AppSettings["voipServerAddress"] ?? "10.102.99.105";
		/// <summary>
		/// Line count the constructor uses, so it sets both the number of PhoneLine objects and the
		/// count passed to VOIPWrapper.Initialize unless NumberOfLines is changed first.
		/// </summary>
		const int DEFAULT_NUMBER_OF_LINES = 5;

		/// <summary>
		/// The event takes no arguments, so it does not say which line is ringing.
		/// </summary>
		public delegate void NewIncomingCallDelegate();
		public event NewIncomingCallDelegate NewIncomingCall;

		//Type, Message
		public delegate void VOIPOnTextDelegate(string type, string message, int callNo);
		public event VOIPOnTextDelegate VOIPOnText;

		private delegate void ProcessCallStateDelegate(int callNo, int callState, string local_context, string remote_name);

		/// <summary>
		/// Created on the first call to GetInstance; the constructor is private, so this is the
		/// only instance.
		/// </summary>
		private static VOIPManager myInstance = null;
		public static VOIPManager GetInstance()
		{
			if (myInstance == null)
			{
				myInstance = new VOIPManager();
			}
			return (myInstance);
		}

		#region Private Member Variables
		/// <summary>
		/// Stays null until a profile lookup succeeds; InitializeVOIP only queues a lookup while it
		/// is null.
		/// </summary>
		private string myFullName = null;
		// The PBX password comes from the appSettings entry voipSecret.
		private string mySecret = System.Configuration.ConfigurationManager.AppSettings["voipSecret"];

		/// <summary>
		/// The constructor overwrites this from ClientConfig; a change takes effect only at the
		/// next InitializeIAX.
		/// </summary>
		private IAX_AudioFormats myPreferredCodec = IAX_AudioFormats.IAX_FORMAT_ULAW;

		/// <summary>
		/// The NumberOfLines setter creates PhoneLine(i) at index i, so the index equals the line
		/// number, which SetMyConferenceLine relies on.
		/// </summary>
		private ArrayList myPhoneLines = new ArrayList();
		private int myNumberOfLines = 0;

		/// <summary>
		/// Line numbers whose hang-up was started in ProcessCallState; while a line is listed,
		/// conference-line discovery skips it.
		/// </summary>
		private ArrayList myHangingUpList = ArrayList.Synchronized(new ArrayList());
		#endregion

		private VOIPManager()
		{
			myPhoneLines.Clear();

			this.NumberOfLines = DEFAULT_NUMBER_OF_LINES;

			// Enum.Parse throws if the configured name is not an IAX_AudioFormats member, and then
			// GetInstance fails.
			this.myPreferredCodec = (IAX_AudioFormats)Enum.Parse(typeof(IAX_AudioFormats),
				ClientConfig.GetInstance().PreferredCodec);
		}

		public void InitializeVOIP()
		{
			// Removed first, so that a reset does not deliver each event twice.
			VOIPWrapper.OnCallState -= new CallStateEventHandler(VOIPWrapper_OnCallState);
			VOIPWrapper.OnText -= new TextEventHandler(VOIPWrapper_OnText);
			VOIPWrapper.OnCallState += new CallStateEventHandler(VOIPWrapper_OnCallState);
			VOIPWrapper.OnText += new TextEventHandler(VOIPWrapper_OnText);

			if (myFullName == null)
			{
				WIGetUserSearchProfile wi = new WIGetUserSearchProfile(LORRETIXManager.GetInstance().CMM.Username,
					string.Empty, 5, 0, 0);
				wi.OnWorkItemComplete += new WorkItem.WorkItemCompleteEventHandler(getProfile_OnWorkItemComplete);
				wi.OnWorkItemFailed += new WorkItem.WorkItemFailedEventHandler(getProfile_OnWorkItemFailed);

				// The lookup completes later; InitializeIAX runs from either handler, so
				// registration waits for the profile result whether it succeeds or fails.
				LORRETIXManager.GetInstance().WorkItemQueue.AddWorkItem(wi);
			}
			else
			{
				InitializeIAX();
			}
		}

		void getProfile_OnWorkItemComplete(object sender, WorkItemEventArgs e)
		{
			try
			{
				ProfileWrapper p = (ProfileWrapper)e.Result;

				// If the profile cannot be read, myFullName keeps its old value and InitializeIAX
				// still runs.
				myFullName = p.Profile.user.lastName + ", " + p.Profile.user.firstName;
			}
			catch (Exception ex)
			{
				myLog.Error("An exception of some type.", ex);
			}

			InitializeIAX();
		}

		void getProfile_OnWorkItemFailed(object sender, WorkItemEventArgs e)
		{
			myLog.Debug("Failed to get user profile for currently logged in user.", e.Exception);

			// Reset so the caller ID falls back to the username and the next InitializeVOIP tries
			// the lookup again.
			myFullName = null;

			InitializeIAX();
		}

		public void SetPreferredCodec(IAX_AudioFormats format)
		{
			this.myPreferredCodec = format;
		}

		private void InitializeIAX()
		{
			try
			{
				// to connect to the PBX, do the following :
				VOIPWrapper.Initialize(LORRETIXManager.GetInstance().CMM.Username, this.mySecret,
					ASTERISK_SERVER_ADDRESS, this.myNumberOfLines, myPreferredCodec);
				// Without a full name, the username is used as the caller ID name too.
				if (myFullName == null)
				{
					VOIPWrapper.SetCallerID(LORRETIXManager.GetInstance().CMM.Username, LORRETIXManager.GetInstance().CMM.Username);
				}
				else
				{
					VOIPWrapper.SetCallerID(LORRETIXManager.GetInstance().CMM.Username, myFullName);
				}
			}
			catch (Exception ex)
			{
				myLog.Error("Exception on AIX init.", ex);
			}
		}

		void VOIPWrapper_OnText(string type, string message, int callNo)
		{
			if (this.VOIPOnText != null)
			{
				this.VOIPOnText(type, message, callNo);
			}
		}

		void VOIPWrapper_OnCallState(int lineNo, int callState, string local_context, string remote_name)
		{
			ProcessCallState(lineNo, callState, local_context, remote_name);
		}

		/// <summary>
		/// If this line is a conference line, make sure no other line listed as a conference line.
		/// If this is the first conference line found, make this it.
		/// </summary>
		/// <param name="thisConfLine">Line number of the conference line just found.</param>
		/// <returns>Actual current conference line.</returns>
		private PhoneLine SetMyConferenceLine(int thisConfLine)
		{
			PhoneLine confLine = null;
			foreach (PhoneLine l in this.myPhoneLines)
			{
				if (l.IsMyConferenceLine)
				{
					//First line found listed as a conference line
					if (confLine == null)
					{
						confLine = l;
					}
					else
					{
						l.IsMyConferenceLine = false;
					}
				}
			}

			//If no conference line found, use this one
			if (confLine == null)
			{
				confLine = (PhoneLine)this.myPhoneLines[thisConfLine];
				confLine.IsMyConferenceLine = true;
			}

			return (confLine);
		}

		private void ProcessCallState(int lineNo, int callState, string local_context, string remote_name)
		{
			try
			{
				// Read once and passed to every PhoneLine, so all lines judge selection against
				// the same value.
				int selCall = VOIPWrapper.GetSelectedCall();

				string stateDescription = VOIPWrapper.ParseCallState(callState);
				myLog.Info("Got update on status for line " + lineNo + " " + stateDescription);

				// An AVAILABLE report ends tracking for that line, so later events on it go
				// through conference discovery again.
				if ((callState == (int)IAX_CallState.IAX_STATE_AVAILABLE) && myHangingUpList.Contains(lineNo))
				{
					myHangingUpList.Remove(lineNo);
				}

				// Takes the second '/'-separated segment of remote_name: "a/b/c" gives "b", no
				// slash leaves it empty, and a null name throws inside the try and leaves it empty
				// too.
				string nameOnly = "";
				try
				{
					string[] nameParts = remote_name.Split(new char[] {'/'});
					if (nameParts.Length >= 2)
					{
						nameOnly = nameParts[1];
					}
				}
				catch (Exception)
				{
				}

				#region Find the real conference line
				try
				{
					if (!myHangingUpList.Contains(lineNo))
					{
						// A remote name of "thecof" plus the user's own username marks a
						// conference line.
						if (nameOnly == "thecof" + LORRETIXManager.GetInstance().CMM.Username)
						{
							PhoneLine myConfLine = this.SetMyConferenceLine(lineNo);

							// If another line already holds the conference role and this one
							// reports the hang-up bit, this line is listed before the hang-up
							// starts, so repeat events skip this block. The hang-up runs on its
							// own thread and changes the wrapper's selected call.
							if ((myConfLine.LineNo != lineNo) && ((callState & (int)IAX_CallState.IAX_STATE_HANG_UP) != 0))
							{
								myHangingUpList.Add(lineNo);
								ThreadStart ts = delegate()
								{
									VOIPWrapper.SetSelectedCall(lineNo);
									VOIPWrapper.HangUp();
								};
								Thread hangUpBogusThread = new Thread(ts);
								hangUpBogusThread.Start();
							}
						}
					}
				}
				catch (Exception ex)
				{
					myLog.Error("Exception thrown in conference line discovery.", ex);
				}
				#endregion

				foreach (PhoneLine l in this.myPhoneLines)
				{
					try
					{
						// Every PhoneLine receives every event together with the line number.
						// Resetting the flag right after raising NewIncomingCall means one
						// detection raises it once.
						l.ParseLineState(lineNo, (IAX_CallState)callState, selCall, remote_name);

						if (l.NewIncomingCallDetected)
						{
							if (this.NewIncomingCall != null)
							{
								NewIncomingCall();
							}

							l.ResetNewIncomingCallFlag();
						}
					}
					catch (Exception ex)
					{
						myLog.Error("Exception on updating line with new line state.", ex);
					}
				}
			}
			catch (Exception ex)
			{
				myLog.Debug("OnCallState Event Error", ex);
			}
		}

		public void CallUser(string userID)
		{
			try
			{
				//{user}:{secret}@{host[:port]}/{exten}[@{context}]
				string config = LORRETIXManager.GetInstance().CMM.Username + ":" + mySecret + "@" + ASTERISK_SERVER_ADDRESS + "/" + userID;

				VOIPWrapper.Call(config);
			}
			catch (Exception ex)
			{
				myLog.Error("Exception on call to IAX Call function.", ex);
			}
		}

		public void CallNumber(string phoneNumber)
		{
			try
			{
				//{user}:{secret}@{host[:port]}/{exten}[@{context}]
				string config = LORRETIXManager.GetInstance().CMM.Username + ":" + mySecret + "@" + ASTERISK_SERVER_ADDRESS + "/9" + phoneNumber;

				VOIPWrapper.Call(config);
			}
			catch (Exception ex)
			{
				myLog.Error("Exception on call to IAX Call function.", ex);
			}
		}

		public void AddUserToConference(string userID)
		{
			try
			{
				//{user}:{secret}@{host[:port]}/{exten}[@{context}]
				string config = LORRETIXManager.GetInstance().CMM.Username + ":" + mySecret + "@" + ASTERISK_SERVER_ADDRESS + "/cia" + userID;

				VOIPWrapper.Call(config);
			}
			catch (Exception ex)
			{
				myLog.Error("Exception on call to IAX Call function.", ex);
			}
		}

		public void AddNumberToConference(string phoneNumber)
		{
			try
			{
				//{user}:{secret}@{host[:port]}/{exten}[@{context}]
				string config = LORRETIXManager.GetInstance().CMM.Username + ":" + mySecret + "@" + ASTERISK_SERVER_ADDRESS + "/col" + phoneNumber;

				VOIPWrapper.Call(config);
			}
			catch (Exception ex)
			{
				myLog.Error("Exception on call to IAX Call function.", ex);
			}
		}

		public int NumberOfLines
		{
			get
			{
				return (myNumberOfLines);
			}

			// Replaces every PhoneLine with a fresh one and drops its state. The wrapper still has
			// the old count until InitializeIAX runs again. A value of zero or less leaves the
			// list empty.
			set
			{
				myNumberOfLines = value;
				myPhoneLines.Clear();
				for (int i = 0; i < myNumberOfLines; i++)
				{
					PhoneLine line = new PhoneLine(i);
					myPhoneLines.Add(line);
				}
			}
		}

		public PhoneLine[] PhoneLines
		{
			get
			{
				// A new array each time, so callers cannot add or remove lines but still share the
				// PhoneLine objects.
				PhoneLine[] lines = new PhoneLine[myPhoneLines.Count];
				myPhoneLines.CopyTo(lines);
				return (lines);
			}
		}

		public bool IsInitialized
		{
			get
			{
				return (VOIPWrapper.IsInitialized());
			}
		}

		public void BlindTransfer(int lineNo, string number)
		{
			try
			{
				// The line number goes to the wrapper directly; errors are only logged.
				VOIPWrapper.BlindTransfer(lineNo, number);
			}
			catch (Exception ex)
			{
				myLog.Error("Exception on call to IAX BlindTransfer function.", ex);
			}
		}
	}
}
