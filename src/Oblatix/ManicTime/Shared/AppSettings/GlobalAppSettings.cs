using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// All settings in one JSON file: the global scope's keys at the root, every other scope (for
/// example a user's) under "Scopes", keyed "name/id". The file is read once; an updater edits a
/// copy and its commit writes the file and makes the copy current.
/// </summary>
public class GlobalAppSettings
{
    private const string ScopesKey = "Scopes";
    private readonly string _settingsFilePath;
    private readonly SemaphoreSlim _updateLock = new(1, 1);
    private JObject _root;

    public GlobalAppSettings(string settingsFilePath)
    {
        _settingsFilePath = Path.GetFullPath(settingsFilePath);
        _root = File.Exists(_settingsFilePath) ? JObject.Parse(File.ReadAllText(_settingsFilePath)) : new JObject();
    }

    public IGlobalAppSettingsSnapshot GetSnapshot() => new Snapshot(_root);

    /// <summary>Reads the global scope; the arguments choose nothing else here.</summary>
    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(object scope, bool includeDefaults) => GetSnapshot();

    public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken) =>
        GetUpdaterAsync([], cancellationToken);

    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken) =>
        GetUpdaterAsync([], cancellationToken);

    /// <summary>
    /// The updater writes to the last scope given (the global one when none is); reads fall back
    /// from it to the global scope. One updater at a time: the next waits until it is disposed.
    /// </summary>
    public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, CancellationToken cancellationToken = default)
    {
        await _updateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Updater(this, (JObject)_root.DeepClone(), scopes.LastOrDefault());
    }

    private static JObject ScopeObject(JObject root, SettingsScope scope, bool create)
    {
        if (scope == null) return root;
        var scopes = root[ScopesKey] as JObject;
        if (scopes == null && create) root[ScopesKey] = scopes = new JObject();
        var values = scopes?[scope.ToString()] as JObject;
        if (values == null && create) scopes[scope.ToString()] = values = new JObject();
        return values;
    }

    private static T Read<T>(JObject values, string key) =>
        values?[key] is { } token && token.Type != JTokenType.Null ? token.ToObject<T>() : default;

    private class Snapshot(JObject root) : IGlobalAppSettingsSnapshot
    {
        public T Get<T>(string key) => Read<T>(root, key);
    }

    private class Updater(GlobalAppSettings owner, JObject root, SettingsScope scope) : IGlobalAppSettingsUpdater
    {
        private bool _disposed;

        public T Get<T>(string key) =>
            ScopeObject(root, scope, false)?[key] != null ? Read<T>(ScopeObject(root, scope, false), key) : Read<T>(root, key);

        public void Set<T>(string key, T value) =>
            ScopeObject(root, scope, true)[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);

        public IEnumerable<string> GetAllRootKeys() =>
            ScopeObject(root, scope, false)?.Properties().Select(p => p.Name).Where(n => scope != null || n != ScopesKey).ToArray() ?? [];

        public void Delete(string key) => ScopeObject(root, scope, false)?.Remove(key);

        public async Task CommitAsync(CancellationToken cancellationToken)
        {
            await File.WriteAllTextAsync(owner._settingsFilePath, root.ToString(Formatting.Indented), cancellationToken).ConfigureAwait(false);
            owner._root = (JObject)root.DeepClone();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            owner._updateLock.Release();
        }
    }
}

public interface IGlobalAppSettingsSnapshot
{
    /// <summary>The global scope's value, or default(T) when the key is absent.</summary>
    T Get<T>(string key);
}

public interface IGlobalAppSettingsUpdater : IDisposable
{
    T Get<T>(string key);
    void Set<T>(string key, T value);
    IEnumerable<string> GetAllRootKeys();
    void Delete(string key);
    Task CommitAsync(CancellationToken cancellationToken);
}

public class SettingsScope(string name, string id)
{
    public string Name { get; } = name;
    public string Id { get; } = id;

    public override string ToString() => Name + "/" + Id;
}

public static class SettingsScopes
{
    public static SettingsScope User(int userId) => new("User", userId.ToString());
}

/// <summary>The client settings as stored; deserialised on demand.</summary>
public class ClientSettingsValue(JToken value)
{
    public Oblatix.ManicTime.Server.ClientSettings.Dto.ClientSettingsDto DeserializeGlobal() =>
        value?.ToObject<Oblatix.ManicTime.Server.ClientSettings.Dto.ClientSettingsDto>();
}
