/*
 * Immutable data types for extra resources: one definition per placeable prefab with its material
 * and cost, and an import result bundling a validity flag, the definitions and warnings.
 */
using System.Collections.Generic;
namespace ZalraRia.Wildroot;
public sealed class ExtraResourceDefinition
{
 public string Prefab{get;}public string Material{get;}public int Cost{get;}public bool GroundOnly{get;}public string Name{get;}public string Description{get;}
 public ExtraResourceDefinition(string prefab,string material,int cost,bool groundOnly,string name,string description){Prefab=prefab;Material=material;Cost=cost;GroundOnly=groundOnly;Name=name;Description=description;}
}
/// <summary>
/// Both lists are copied into new read-only lists, so later changes to the caller's lists do not
/// show through.
/// </summary>
public sealed class ExtraResourceImportResult
{public bool Valid{get;}public IReadOnlyList<ExtraResourceDefinition> Entries{get;}public IReadOnlyList<string> Warnings{get;}public ExtraResourceImportResult(bool valid,IReadOnlyList<ExtraResourceDefinition> entries,IReadOnlyList<string> warnings){Valid=valid;Entries=new List<ExtraResourceDefinition>(entries).AsReadOnly();Warnings=new List<string>(warnings).AsReadOnly();}}
