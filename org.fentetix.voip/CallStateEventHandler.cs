/*
 * Signature for call-state reports: call number, state bits, local context and remote name.
 */
namespace org.fentetix.voip;

public delegate void CallStateEventHandler(int callNo, int callState, string local_context, string remote_name);
