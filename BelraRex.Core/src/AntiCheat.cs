/*
 * Lists anti-cheat kinds, with None and Other as catch-all values.
 */
namespace BelraRex.Core;

public enum AntiCheat { None, EasyAntiCheat, BattlEye, Other }
