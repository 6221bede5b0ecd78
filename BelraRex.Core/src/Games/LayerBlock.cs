/*
 * Lists the reasons a layer can be blocked, with None meaning no block.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection.PortableExecutable;
namespace BelraRex.Core.Games;

public enum LayerBlock { None, NotBesideExe, OptiScalerOff, OptiScalerIni, UnloadedName, SpecialK, SpecialKCompatibility, SpecialKAddons, ProxyLibrary, SpecialKSystem }
