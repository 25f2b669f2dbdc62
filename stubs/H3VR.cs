// Stand-in for H3VR (FistVR) and its Anvil asset system. An AssetID's Bundle is the bundle file's
// path, relative to the game folder (the working directory), and its AssetName the asset's name.
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using UnityEngine;

namespace Anvil
{
    public struct AssetID
    {
        public string Bundle;
        public string AssetName;
    }
}

public class AnvilAsset : ScriptableObject
{
    [JsonProperty] private Anvil.AssetID m_anvilPrefab = default;

    public GameObject GetGameObject() => GetGameObjectAsync().Result;

    public AnvilCallback<GameObject> GetGameObjectAsync() => AnvilManager.LoadAsync(m_anvilPrefab);
}

public abstract class AnvilCallbackBase : CustomYieldInstruction
{
    public abstract bool IsCompleted { get; }
    public override bool keepWaiting => !IsCompleted;
}

public class AnvilCallback<T> : AnvilCallbackBase where T : Object
{
    private readonly AssetBundleCreateRequest _request;
    private readonly string _assetName;
    private T? _result;

    internal AnvilCallback(AssetBundleCreateRequest request, string assetName)
    {
        _request = request;
        _assetName = assetName;
    }

    public override bool IsCompleted => _request.isDone;

    /// <summary>Completes the load at once when it has not finished.</summary>
    public T Result => _result ??= _request.assetBundle!.LoadAllAssets<T>().First(a => a.name == _assetName);
}

public class AnvilManager : MonoBehaviour
{
    public static AnvilCallback<GameObject> LoadAsync(Anvil.AssetID assetID) =>
        new(AssetBundle.LoadFromFileAsync(assetID.Bundle), assetID.AssetName);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Run(IEnumerator routine) => EngineLoop.StartCoroutine(routine);
}

namespace FistVR
{
    public class FVRObject : AnvilAsset
    {
        public string ItemID = "";
    }

    public class FVRPhysicalObject : MonoBehaviour
    {
        public FVRObject? ObjectWrapper;
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        public virtual void Awake() { }
    }

    public class ClosedBoltWeapon : FVRFireArm { }
}
