/*
 * Keeps a JSON file in BepInEx's cache folder that records, for each bundle's full path, whether
 * the bundle holds modular definitions and which group IDs and skin keys it declares. Each entry
 * also stores the file's size and last write time, and a lookup returns the entry only when both
 * still match the file on disk. Without Init, lookups start from an empty cache. Every new entry
 * rewrites the whole file. Read, write and check failures are logged or treated as a miss rather
 * than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Valve.Newtonsoft.Json;
using Cyneno.ModulWorkshopOptimizer.Common;

namespace Cyneno.ModulWorkshopOptimizer.LoadingInterception;

internal class CachedBundleDto
{
    public string BundlePath { get; set; } = "";
    public List<string> GroupIDs { get; set; } = new();
    public List<string> SkinPaths { get; set; } = new();
    /// <summary>
    /// Ticks of the UTC last write time, or 0 if the file was missing when cached; FileSize is 0 in
    /// that case too.
    /// </summary>
    public long FileLastWriteTimestampUtc { get; set; }
    public long FileSize { get; set; }
    public bool IsModularBundle { get; set; }
}

internal class CacheDto
{
    /// <summary>
    /// This property is get-only, so Json.NET fills the existing dictionary when reading instead of
    /// replacing it.
    /// </summary>
    public Dictionary<string, CachedBundleDto> Bundles { get; } = new();
}

internal static class BundleCacheRepository
{
    private const string LogPrefix = "[Cache]";
    private static readonly string CacheFilePath = Path.Combine(Paths.CachePath, "Cyneno.ModulWorkshopOptimizer.cache");
    /// <summary>
    /// Replaced as a whole by Init when the cache file deserializes to a non-null object.
    /// </summary>
    private static CacheDto _cache = new();

    public static void Init()
    {
        try
        {
            if (File.Exists(CacheFilePath))
            {
                // A file that cannot be parsed is logged and the empty cache is kept, so every
                // bundle is inspected again.
                var cacheDto = JsonConvert.DeserializeObject<CacheDto>(File.ReadAllText(CacheFilePath));
                if (cacheDto != null)
                {
                    _cache = cacheDto;
                    Plugin.Log.LogInfo($"{LogPrefix} Loaded cache with {_cache.Bundles.Count} bundle entries");
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"{LogPrefix} Failed to load cache: {e.Message}");
        }
    }

    /// <summary>
    /// Overwrites any entry for the same path, then saves the whole cache, so each call writes
    /// every entry to disk.
    /// </summary>
    public static void CacheBundle(string fullPath, bool isModular, List<string>? groupIds, List<string>? skinPaths)
    {
        try
        {
            FileInfo fileInfo = new(fullPath);
            
            CachedBundleDto dto = new()
            {
                BundlePath = fullPath,
                FileLastWriteTimestampUtc = fileInfo.Exists ? fileInfo.LastWriteTimeUtc.Ticks : 0,
                FileSize = fileInfo.Exists ? fileInfo.Length : 0,
                IsModularBundle = isModular,
                GroupIDs = groupIds ?? new List<string>(),
                SkinPaths = skinPaths ?? new List<string>()
            };

            _cache.Bundles[fullPath] = dto;
            
            SaveCacheFileToDisk();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"{LogPrefix} Failed to cache bundle '{fullPath}': {e.Message}");
        }
    }

    public static CachedBundleDto? TryGetCachedBundleData(string fullPath)
    {
        CachedBundleDto? cachedDto = _cache.Bundles.GetValueOrNull(fullPath);
        if (cachedDto == null)
            return null;

        try
        {
            FileInfo fileInfo = new(fullPath);
            // A deleted file gives a miss, but its entry stays in memory and in the file.
            if (!fileInfo.Exists)
                return null;

            if (fileInfo.LastWriteTimeUtc.Ticks != cachedDto.FileLastWriteTimestampUtc || fileInfo.Length != cachedDto.FileSize)
                return null; // Bundle has been updated since last cache, invalidate old values
            
            return cachedDto;
        }
        catch
        {
            return null;
        }
    }

    private static void SaveCacheFileToDisk()
    {
        try
        {
            // Each save replaces the whole file with the full current cache.
            string json = JsonConvert.SerializeObject(_cache, Formatting.Indented);
            File.WriteAllText(CacheFilePath, json);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"{LogPrefix} Failed to save cache file to disk: {e.Message}");
        }
    }
}
