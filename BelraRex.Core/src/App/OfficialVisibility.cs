/*
 * Declares a byte-sized visibility level, numbered zero to two in listed order.
 */
using System.Security.Cryptography;
namespace BelraRex.Core.App;

public enum OfficialVisibility : byte { Prio, Patreon, Everyone }
