// Stands in for the host bot. What is in sight is plain state that the host program and the tests
// set.
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using RSBot.Core.Objects.Spawn;

namespace RSBot.Core.Components;

/// <summary>The entities spawned in the character's sight.</summary>
public static class SpawnManager
{
    /// <summary>The entities in sight, by unique id.</summary>
    public static ConcurrentDictionary<uint, SpawnedEntity> Entities { get; } = new();

    public static bool TryGetEntities<T>(Func<T, bool> condition, out IEnumerable<T> entities) where T : SpawnedEntity
    {
        entities = Entities.Values.OfType<T>().Where(condition).ToArray();
        return entities.Any();
    }

    public static bool TryGetEntity<T>(Func<T, bool> condition, [MaybeNullWhen(false)] out T entity) where T : SpawnedEntity
    {
        entity = Entities.Values.OfType<T>().FirstOrDefault(condition);
        return entity != null;
    }

    public static bool TryGetEntity<T>(uint uniqueId, [MaybeNullWhen(false)] out T entity) where T : SpawnedEntity
    {
        entity = Entities.TryGetValue(uniqueId, out var found) ? found as T : null;
        return entity != null;
    }
}
