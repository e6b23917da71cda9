// Stand-in for the native IAX voice engine (iaxclient, a device and network engine) behind
// org.fentetix.voip.VOIPWrapper: call slots with the state bits of IAX_CallState, a selected call, and events
// raised on a background thread, as the engine's callbacks are. It makes no network traffic:
// an outgoing call is answered by the far end on its own after a moment, and RingIn stands for a
// call coming in. The two-letter members are the ones VOIPWrapper calls.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

public unsafe delegate void EngineTextCallback(int type, sbyte* message, int callNo);
public delegate void EngineStateCallback(int callNo, int state, string localContext, string remoteName);

public static class Module1
{
	const int ACTIVE = 2, OUTGOING = 4, RINGING = 8, COMPLETE = 0x10, SELECTED = 0x20, TRANSFER = 0x80;
	const int TEXT_STATUS = 1, TEXT_ERROR = 3;

	static int[] myStates = new int[0];
	static string[] myRemote = new string[0];
	static int mySelected = -1;
	static bool myInitialized = false;
	static string myUser = "", myServer = "", myCallerName = "";
	static readonly object myLock = new object();
	static readonly Queue<ThreadStart> myEvents = new Queue<ThreadStart>();
	static Thread myDispatcher;

	/// <summary>Where the engine's events go; VOIPWrapper sets these when it initializes the engine.</summary>
	public static EngineStateCallback StateCallback;
	public static EngineTextCallback TextCallback;

	/// <summary>Delay before the far end answers an outgoing call.</summary>
	public static int AnswerDelay = 200;

	static void raise(ThreadStart e)
	{
		lock (myEvents)
		{
			myEvents.Enqueue(e);
			if (myDispatcher == null)
			{
				myDispatcher = new Thread(dispatch) { IsBackground = true, Name = "IAX events" };
				myDispatcher.Start();
			}
			Monitor.Pulse(myEvents);
		}
	}

	static void dispatch()
	{
		while (true)
		{
			ThreadStart next;
			lock (myEvents)
			{
				while (myEvents.Count == 0) Monitor.Wait(myEvents);
				next = myEvents.Dequeue();
			}
			try { next(); } catch (Exception) { }
		}
	}

	static unsafe void text(int type, string message, int callNo)
	{
		raise(delegate
		{
			EngineTextCallback callback = TextCallback;
			if (callback == null) return;
			IntPtr native = Marshal.StringToHGlobalAnsi(message);
			try { callback(type, (sbyte*)native, callNo); }
			finally { Marshal.FreeHGlobal(native); }
		});
	}

	/// <summary>Sets a call's state (the selected bit follows mySelected) and reports it.</summary>
	static void set(int callNo, int state)
	{
		if (callNo < 0 || callNo >= myStates.Length) return;
		if (state == 0 && mySelected == callNo) mySelected = -1;
		if (state != 0 && mySelected == callNo) state |= SELECTED; else state &= ~SELECTED;
		myStates[callNo] = state;
		if (state == 0) myRemote[callNo] = null;
		string remote = myRemote[callNo];
		raise(delegate { EngineStateCallback c = StateCallback; if (c != null) c(callNo, state, "default", remote); });
	}

	static void select(int callNo)
	{
		int old = mySelected;
		mySelected = callNo;
		if (old >= 0 && old != callNo && myStates[old] != 0) set(old, myStates[old]);
		if (callNo >= 0 && myStates[callNo] != 0) set(callNo, myStates[callNo]);
	}

	public static void Initialize(int lines)
	{
		lock (myLock)
		{
			myStates = new int[lines];
			myRemote = new string[lines];
			mySelected = -1;
			myInitialized = true;
		}
		text(TEXT_STATUS, "Engine started with " + lines + " lines", -1);
	}

	public static void Register(string user, string secret, string server)
	{
		lock (myLock) { myUser = user; myServer = server; }
		text(TEXT_STATUS, "Registered " + user + " at " + server, -1);
	}

	public static void SetCallerId(string number, string name)
	{
		lock (myLock) myCallerName = name;
		text(TEXT_STATUS, "Caller ID " + name + " <" + number + ">", -1);
	}

	/// <summary>The audio format calls prefer (an IAX_AudioFormats value).</summary>
	public static void SetCodec(int format)
	{
		text(TEXT_STATUS, "Preferred codec " + format, -1);
	}

	/// <summary>Dials user:secret@host/extension on the first free line, which becomes the selected call.</summary>
	public static int Call(string dialString)
	{
		int slot;
		lock (myLock)
		{
			slot = dv();
			if (!myInitialized || slot < 0)
			{
				text(TEXT_ERROR, "No free line for " + dialString, -1);
				return -1;
			}
			int slash = dialString.IndexOf('/');
			myRemote[slot] = "IAX2/" + (slash < 0 ? dialString : dialString.Substring(slash + 1));
			myStates[slot] = ACTIVE | OUTGOING;
			select(slot);
			set(slot, ACTIVE | OUTGOING);
		}
		new Timer(delegate
		{
			lock (myLock)
				if ((myStates[slot] & OUTGOING) != 0 && (myStates[slot] & COMPLETE) == 0)
					set(slot, myStates[slot] | COMPLETE);
		}, null, AnswerDelay, Timeout.Infinite);
		return slot;
	}

	/// <summary>A call from remoteName rings in on the first free line.</summary>
	public static int RingIn(string remoteName)
	{
		lock (myLock)
		{
			int slot = dv();
			if (!myInitialized || slot < 0) return -1;
			myRemote[slot] = "IAX2/" + remoteName;
			set(slot, ACTIVE | RINGING);
			return slot;
		}
	}

	/// <summary>Hands the call on to number; it leaves this phone.</summary>
	public static void BlindTransfer(int callNo, string number)
	{
		lock (myLock)
		{
			if (callNo < 0 || callNo >= myStates.Length || myStates[callNo] == 0) return;
			set(callNo, myStates[callNo] | TRANSFER);
			set(callNo, 0);
		}
		text(TEXT_STATUS, "Call " + callNo + " transferred to " + number, callNo);
	}

	/// <summary>Whether the engine is running.</summary>
	public static bool dw() { return myInitialized; }

	/// <summary>Rejects a ringing call.</summary>
	public static void dn(int callNo) { lock (myLock) set(callNo, 0); }

	/// <summary>Hangs up the selected call.</summary>
	public static void dq() { lock (myLock) if (mySelected >= 0) set(mySelected, 0); }

	/// <summary>Stops the engine, ending every call.</summary>
	public static int dk()
	{
		lock (myLock)
		{
			for (int i = 0; i < myStates.Length; i++) if (myStates[i] != 0) set(i, 0);
			myInitialized = false;
		}
		return 0;
	}

	/// <summary>Answers a call; it becomes the selected call.</summary>
	public static void dl(int callNo)
	{
		lock (myLock)
		{
			if (callNo < 0 || callNo >= myStates.Length || myStates[callNo] == 0) return;
			myStates[callNo] = ACTIVE | COMPLETE;
			select(callNo);
			set(callNo, ACTIVE | COMPLETE);
		}
	}

	/// <summary>The selected call, or -1.</summary>
	public static int dt() { return mySelected; }

	/// <summary>Selects a call.</summary>
	public static void du(int callNo) { lock (myLock) select(callNo); }

	/// <summary>The first free line, or -1.</summary>
	public static int dv()
	{
		lock (myLock)
			for (int i = 0; i < myStates.Length; i++) if (myStates[i] == 0) return i;
		return -1;
	}
}
