/*
 * Groups the protocol's compile-time internal constants: channel and request flags, header sizes,
 * window-message codes, shared-object names, function IDs and server ports.
 */
namespace SolviMex;

public class ObberaConst
{
  internal const string API_CHANNEL = "79";

  internal const byte REQUEST = 0;
  /// <summary>
  /// Has the same value as REQUEST, so a byte of 0 on its own cannot tell the two apart.
  /// </summary>
  internal const byte SUBSCRIBE_ADD = 0;
  internal const byte SUBSCRIBE_REMOVE = 1;

  internal const int HEADER_SIZE = 40;

  internal const int REAL_HEADER_SIZE = 12;

  internal const uint ERRPMMZIPDRYPT = 913;

  /// <summary>
  /// 0x0400 is the start of the Windows private window-message range, and most codes below are
  /// offsets from it, e.g. WM_OBBERA_SB = 1024 + 1000 = 2024.
  /// </summary>
  internal const uint WM_USER = 0x0400;

  internal const uint WM_OBBERA_SB = WM_USER + 1000;
  internal const uint WM_OBBERA_RQ = WM_USER + 1001;
  internal const uint WM_OBBERA_CLOSE = WM_USER + 1006;


  /// <summary>
  /// Offsets are not contiguous: 1010 follows 1006, and 1011, 1012 and 1014 are not assigned in
  /// this class.
  /// </summary>
  internal const uint WM_OBBERA_SB_EX = WM_USER + 1010;

  internal const uint WM_OBBERA_PB = WM_USER + 1002;
  internal const uint WM_OBBERA_RP = WM_USER + 1003;
  internal const uint WM_OBBERA_CONNECT = WM_USER + 1004;
  internal const uint WM_OBBERA_DISCONNECT = WM_USER + 1005;
  internal const uint WM_OBBERA_HEARTBIT = WM_USER + 1007;
  internal const uint WM_OBBERA_SBFAILED = WM_USER + 1008;
  internal const uint WM_OBBERA_SENDFAIL = WM_USER + 1009;

  internal const uint WM_OBBERA_NOTIFY = WM_USER + 1013;
  internal const uint WM_OBBERA_QUOTECONNECT = WM_USER + 1015;
  internal const uint WM_OBBERA_QUOTEDISCONNECT = WM_USER + 1016;
  /// <summary>
  /// Unlike its neighbours this is a fixed 0x0500 (1280), not an offset from WM_USER.
  /// </summary>
  internal const uint WM_OBBERA_INTERNAL_ERROR = 0x0500;

  internal const string OBBERA_WRITER_MUTEX = "OBBERA_WRITER_MUTEX";

  internal const string REQUEST_EXTRA_SM_NAME = "BIGINSMNAME";
  internal const string REQUEST_EXTRA_EVENT_NAME = "BIGINWAITEVENT";

  internal const string RESPONSE_EXTRA_SM_NAME = "EXTRASMNAME";
  internal const string RESPONSE_EXTRA_EVENT_NAME = "EXTRAWAITEVENT";

  /// <summary>
  /// 0xFFFFFFFF equals uint.MaxValue.
  /// </summary>
  internal const uint OBBERA_FUNCID_NULL = 0xFFFFFFFF;

  internal const uint OBBERA_START_COMMUNICATION  = 0;
  internal const uint OBBERA_END_COMMUNICATION    = 10;
  internal const uint OBBERA_MSG_HEARTBIT         = 20;
  internal const uint OBBERA_MSG_ECHO             = 21;
  internal const uint OBBERA_MSG_HANDSHAKE        = 30;


  internal const uint FUNCID_OBBERA_CONNECT_PMM   = 40;
  internal const uint FUNCID_OBBERA_CONNECT_IS    = 42;
  /// <summary>
  /// DISCONT_IS (41) falls numerically between CONNECT_PMM and CONNECT_IS, so these IDs are not in
  /// declaration order.
  /// </summary>
  internal const uint FUNCID_OBBERA_DISCONT_IS    = 41;
  internal const uint FUNCID_OBBERA_CLOSE_PMM     = 43;

  internal const int OBBERA_SERVER_PORT_SSL       = 443;
  internal const int OBBERA_SERVER_PORT_NORMAL    = 447;
}
