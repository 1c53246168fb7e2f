/*
 * Three speech engine choices; Local, listed first, is the default value.
 */
namespace IxveLix;

public enum SpeechEngine { Local, ElevenLabs, Azure }
