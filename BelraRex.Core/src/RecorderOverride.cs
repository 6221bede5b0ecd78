/*
 * Recorder setting: keep the default, force it on, or force it off.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace BelraRex.Core;

public enum RecorderOverride { Default, On, Off }
