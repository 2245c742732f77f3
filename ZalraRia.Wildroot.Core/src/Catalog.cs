using System.Collections.Generic;

namespace ZalraRia.Wildroot;

/// <summary>Typed read access to catalog settings by id.</summary>
public interface ICatalogSettings
{
    bool TryGet<T>(string id, out T value);
}

/// <summary>Which prefabs and items the game offers.</summary>
public interface IPrefabCatalog
{
    bool HasPrefab(string name);
    bool HasItem(string name);
}

/// <summary>The world as the snap search sees it.</summary>
public interface ISnapWorld
{
    IReadOnlyList<SnapTarget> PlantsWithin(Vec3 center, double radius);
    bool Collides(Vec3 position);
    bool HasGrowSpace(Vec3 position);
}

/// <summary>Random numbers for placement scatter; ranges exclude their maximum.</summary>
public interface IScatterRandom
{
    double Range(double min, double max);
    /// <summary>
    /// maxExclusive is never returned, so Range(0, n) yields a valid index into n items.
    /// </summary>
    int Range(int min, int maxExclusive);
}
