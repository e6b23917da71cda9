/*
 * Static front for a call engine: Initialize hooks the engine's text and state callbacks into this
 * class and registers the user, and the other calls mostly pass their arguments straight to
 * Module1. Text reports come in at Fire_Text, are decoded, logged and raised through OnText with a
 * readable type name, while state reports go straight to OnCallState. All state is static, so one
 * process has a single set of subscribers.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using log4net;


namespace org.fentetix.voip;

public class VOIPWrapper
{
    /// <summary>
    /// Logger named after VOIPWrapper, the declaring type of the static initializer.
    /// </summary>
    private static ILog myLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private static float myLastInLevel = float.MinValue;

    private static float myLastOutLevel = float.MinValue;

    /// <summary>
    /// Static event: a subscriber stays referenced and keeps getting reports until removed with -=.
    /// </summary>
    public static event TextEventHandler OnText;

    public static event CallStateEventHandler OnCallState;

    /// <summary>
    /// Event type codes run from 1 (EVENT_TEXT) to 7 (EVENT_REGISTRATION); 0 or anything above 7
    /// gives EVENT_UNKNOWN.
    /// </summary>
    private static string ParseEventType(int type)
    {
        switch (type)
        {
            case 1:
                return "EVENT_TEXT";
            case 2:
                return "EVENT_LEVELS";
            case 3:
                return "EVENT_STATE";
            case 4:
                return "EVENT_NETSTAT";
            case 5:
                return "EVENT_URL";
            case 6:
                return "EVENT_VIDEO";
            case 7:
                return "EVENT_REGISTRATION";
        }
        return "EVENT_UNKNOWN (" + type + ")";
    }

    /// <summary>
    /// Codes 1 to 5 have names; any other, e.g. 9, gives "TEXT_TYPE_UNKNOWN(9)", with no space
    /// before the parenthesis.
    /// </summary>
    private static string ParseTextType(int type)
    {
        switch (type)
        {
            case 1:
                return "TEXT_TYPE_STATUS";
            case 2:
                return "TEXT_TYPE_NOTICE";
            case 3:
                return "TEXT_TYPE_ERROR";
            case 4:
                return "TEXT_TYPE_FATALERROR";
            case 5:
                return "TEXT_TYPE_IAX";
        }
        return "TEXT_TYPE_UNKNOWN(" + type + ")";
    }

    /// <summary>
    /// The event is copied to a local first, so a handler removed on another thread between the
    /// check and the call cannot cause a null dereference; with no subscribers the report is
    /// dropped.
    /// </summary>
    protected static void raise_OnText(string type, string message, int callNo)
    {
        TextEventHandler textEventHandler = OnText;
        if (textEventHandler != null)
        {
            textEventHandler(type, message, callNo);
        }
    }

    /// <summary>
    /// Set as the engine's state callback, so state reports reach subscribers unlogged, with the
    /// raw state number that ParseCallState can name.
    /// </summary>
    protected static void raise_OnCallState(int callNo, int callState, string local_context, string remote_name)
    {
        CallStateEventHandler callStateEventHandler = OnCallState;
        if (callStateEventHandler != null)
        {
            callStateEventHandler(callNo, callState, local_context, remote_name);
        }
    }

    /// <summary>
    /// Starts the engine with the given number of lines and codec, hands its events to OnText and
    /// OnCallState, and registers the user with the server.
    /// </summary>
    public unsafe static void Initialize(string username, string secret, string serverAddress, int numberOfLines, IAX_AudioFormats preferredCodec)
    {
        // Callbacks are assigned before any engine call, so handlers are in place for whatever the
        // following calls report.
        Module1.TextCallback = Fire_Text;
        Module1.StateCallback = raise_OnCallState;
        Module1.Initialize(numberOfLines);
        Module1.SetCodec((int)preferredCodec);
        Module1.Register(username, secret, serverAddress);
    }

    public static void SetCallerID(string callerNumber, string callerName)
    {
        Module1.SetCallerId(callerNumber, callerName);
    }

    /// <summary>Dials user:secret@host[:port]/exten[@context] on the first free line.</summary>
    public static void Call(string dialString)
    {
        Module1.Call(dialString);
    }

    public static void BlindTransfer(int callNo, string number)
    {
        Module1.BlindTransfer(callNo, number);
    }

    /// <summary>
    /// The bool result is marked to marshal as one byte when it crosses to unmanaged code.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool IsInitialized()
    {
        return Module1.dw();
    }

    public static void Reject(int callNo)
    {
        Module1.dn(callNo);
    }

    public static void HangUp()
    {
        Module1.dq();
    }

    public static void HangUpAll()
    {
        Module1.dq();
    }

    public static int Shutdown()
    {
        return Module1.dk();
    }

    /// <summary>
    /// Decodes the zero-terminated bytes, logs them and raises OnText; an exception from decoding
    /// or from a subscriber is logged and not rethrown, so it never reaches the caller.
    /// </summary>
    public unsafe static void Fire_Text(int type, sbyte* message, int callNo)
    {
        string text = null;
        try
        {
            text = new string(message);
            myLog.Debug("Text " + ParseTextType(type) + ": " + text + " callNo " + callNo);
            VOIPWrapper.raise_OnText(ParseTextType(type), text, callNo);
        }
        catch (Exception ex)
        {
            myLog.Error(ex.ToString());
        }
    }

    /// <summary>
    /// Same decoding as Fire_Text, but only logged, with no event and no exception guard.
    /// </summary>
    public unsafe static void LogDebug(sbyte* message)
    {
        myLog.Debug(new string(message));
    }

    /// <summary>
    /// The engine call's result is ignored; this always returns 0.
    /// </summary>
    public static int Answer(int callNo)
    {
        Module1.dl(callNo);
        return 0;
    }

    /// <summary>
    /// Joins names of set bits with "|" in ascending bit order: 6 gives
    /// "CALL_STATE_ACTIVE|CALL_STATE_OUTGOING".
    /// </summary>
    public static string ParseCallState(int state)
    {
        string text = string.Empty;
        // Zero has no bit to test, so it is matched exactly; IAX_STATE_AVAILABLE equals it.
        if (state == (int)IAX_CallState.CallStateFree)
        {
            text += "CALL_STATE_FREE";
        }
        if ((state & (int)IAX_CallState.CallStateActive) != 0)
        {
            // The separator goes in only after an earlier name, so the result never starts with
            // "|".
            if (text != string.Empty)
            {
                text += "|";
            }
            text += "CALL_STATE_ACTIVE";
        }
        if ((state & (int)IAX_CallState.CallStateOutGoing) != 0)
        {
            if (text != string.Empty)
            {
                text += "|";
            }
            text += "CALL_STATE_OUTGOING";
        }
        if ((state & (int)IAX_CallState.CallStateRinging) != 0)
        {
            if (text != string.Empty)
            {
                text += "|";
            }
            text += "CALL_STATE_RINGING";
        }
        if ((state & (int)IAX_CallState.CallStateComplete) != 0)
        {
            if (text != string.Empty)
            {
                text += "|";
            }
            text += "CALL_STATE_COMPLETE";
        }
        if ((state & (int)IAX_CallState.CallStateSelected) != 0)
        {
            if (text != string.Empty)
            {
                text += "|";
            }
            text += "CALL_STATE_SELECTED";
        }
        if ((state & (int)IAX_CallState.CallStateBusy) != 0)
        {
            if (text != string.Empty)
            {
                text += "|";
            }
            text += "CALL_STATE_BUSY";
        }
        if ((state & (int)IAX_CallState.CallStateTransfer) != 0)
        {
            if (text != string.Empty)
            {
                text += "|";
            }
            text += "CALL_STATE_TRANSFER";
        }
        // With no known bit set, e.g. 0x100 (IAX_STATE_HANG_UP), the result is "CALL_STATE_UNKNOWN
        // (256)"; unknown bits beside known ones are dropped.
        if (text != string.Empty)
        {
            return text;
        }
        return "CALL_STATE_UNKNOWN (" + state + ")";
    }

    public static int GetSelectedCall()
    {
        return Module1.dt();
    }

    public static void SetSelectedCall(int callNo)
    {
        Module1.du(callNo);
    }

    /// <summary>
    /// Returns the engine's value unchanged; the wrapper keeps no line state itself.
    /// </summary>
    public static int GetFirstFreeCall()
    {
        return Module1.dv();
    }
}
