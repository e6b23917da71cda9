/*
 * Signature for text reports: named text type, decoded message and call number.
 */
namespace org.fentetix.voip;

public delegate void TextEventHandler(string type, string message, int callNo);
