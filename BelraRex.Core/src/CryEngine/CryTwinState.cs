/*
 * Declares four states for twin matching, from one twin to too many.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
namespace BelraRex.Core.CryEngine;

public enum CryTwinState { Twin, Hedged, NoTwin, TooManyTwins }
