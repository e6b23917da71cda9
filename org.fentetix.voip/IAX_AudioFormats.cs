/*
 * Codec bit flags, each a distinct power of two, sent to the engine as int.
 */
namespace org.fentetix.voip;

public enum IAX_AudioFormats
{
    G723_1 = 1,
    GSM = 2,
    IAX_FORMAT_ULAW = 4,
    ALAW = 8,
    G726 = 0x10,
    ADPCM = 0x20,
    SLINEAR = 0x40,
    LPC10 = 0x80,
    G729A = 0x100,
    SPEEX = 0x200,
    ILBC = 0x400
}
