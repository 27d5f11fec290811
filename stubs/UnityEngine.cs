// Stand-in for the Unity engine: plain objects and components with the engine's messages, a PNG
// header reader, scenes, persistent events, UNet messages in memory and an Addressables catalog.
// Not the engine: nothing is drawn, simulated or sent over a network.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;
        public virtual string name { get; set; }
        /// <summary>
        /// False when null or destroyed, as the engine answers.
        /// </summary>
        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
        public static T Instantiate<T>(T original) where T : Object => (T)original.Clone();
        /// <summary>
        /// Destruction happens at once here, OnDestroy included; Unity defers it until after the
        /// current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            obj.destroyed = true;
            obj.OnDestroyed();
        }
        internal virtual Object Clone() => (Object)MemberwiseClone();
        internal virtual void OnDestroyed() { }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new();
        public Scene scene = SceneManager.GetActiveScene();
        public GameObject(string name) { this.name = name; }
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            component.Message("Awake");
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        /// <summary>
        /// A method name that no component defines is skipped without a word; Unity's default
        /// SendMessage logs an error when nothing receives it.
        /// </summary>
        public void SendMessage(string methodName) { foreach (var component in components.ToArray()) component.Message(methodName); }
        /// <summary>
        /// The copy keeps the original's name and its components get no Awake, unlike Unity, which
        /// appends (Clone) to the name and runs Awake on the components of an instantiated active
        /// object.
        /// </summary>
        internal override Object Clone()
        {
            var copy = new GameObject(name);
            foreach (var component in components)
            {
                var clone = (Component)component.Clone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            return copy;
        }
        internal override void OnDestroyed() { foreach (var component in components) Destroy(component); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        /// <summary>
        /// The stand-in has no hierarchy: a model's parts sit on the model's own object.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponent<T>();
        internal void Message(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        internal override void OnDestroyed() => Message("OnDestroy");
    }

    public class Transform : Component { }
    public class MonoBehaviour : Component { }
    public class ScriptableObject : Object { }
    public class Rigidbody : Component { public float mass; }

    public enum TextureFormat { RGBA32 = 4 }

    public sealed class Texture2D : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        /// <summary>
        /// Takes the size from the PNG's header; bytes that are not a PNG give false.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (data.Length < 24 || !data.Take(8).SequenceEqual(Signature)) return false;
            tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture;
        /// <summary>
        /// Rect and pivot are ignored, so the sprite records only its texture, unlike Unity's
        /// Sprite.Create.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
    }

    public struct Rect
    {
        /// <summary>
        /// The arguments are dropped and nothing is stored, unlike Unity's Rect and Vector2, which
        /// keep them.
        /// </summary>
        public Rect(float x, float y, float width, float height) { }
    }

    public struct Vector2
    {
        public Vector2(float x, float y) { }
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Newtonsoft fills properties as well as public fields; Unity's JsonUtility fills only
        /// serializable fields.
        /// </summary>
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }

    public static class Time
    {
        /// <summary>
        /// The host moves it on with each frame that it runs.
        /// </summary>
        public static float unscaledTime;
    }
}

namespace UnityEngine.Events
{
    public abstract class UnityEventBase
    {
        protected readonly List<(Object target, Action call)> persistent = new();
        /// <summary>
        /// What the editor wires on a scene's object; the game's content wires it here.
        /// </summary>
        public void AddPersistentListener(Object target, Action call) => persistent.Add((target, call));
        public int GetPersistentEventCount() => persistent.Count;
        public Object GetPersistentTarget(int index) => persistent[index].target;
    }

    public class UnityEvent : UnityEventBase
    {
        public void Invoke() { foreach (var listener in persistent) listener.call(); }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int handle;
        public string name;
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        private static Scene active;
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => active;
        /// <summary>
        /// Each load is a new scene with a new handle, a reload included.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            // The new scene becomes active and activeSceneChanged fires within this call; Unity
            // finishes LoadScene on the next frame.
            var old = active;
            active = new Scene { handle = old.handle + 1, name = sceneName };
            activeSceneChanged?.Invoke(old, active);
        }
    }
}

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        public uint Value;
        public NetworkInstanceId(uint value) { Value = value; }
    }

    public abstract class MessageBase
    {
        public abstract void Serialize(NetworkWriter writer);
        public abstract void Deserialize(NetworkReader reader);
    }

    public sealed class NetworkWriter
    {
        internal readonly MemoryStream stream = new();
        private readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public void Write(int value) => writer.Write(value);
        public void Write(NetworkInstanceId value) => writer.Write(value.Value);
    }

    public sealed class NetworkReader
    {
        private readonly BinaryReader reader;
        internal NetworkReader(byte[] data) { reader = new BinaryReader(new MemoryStream(data)); }
        public int ReadInt32() => reader.ReadInt32();
        public NetworkInstanceId ReadNetworkId() => new(reader.ReadUInt32());
    }

    public sealed class NetworkMessage
    {
        public NetworkConnection conn;
        internal NetworkReader reader;
        public T ReadMessage<T>() where T : MessageBase, new()
        {
            var message = new T();
            message.Deserialize(reader);
            return message;
        }
        /// <summary>
        /// Serializes the message and hands the bytes to the handler registered for its id.
        /// </summary>
        internal static bool Deliver(Dictionary<short, Action<NetworkMessage>> handlers, short msgType, MessageBase message, NetworkConnection conn)
        {
            var writer = new NetworkWriter();
            message.Serialize(writer);
            if (!handlers.TryGetValue(msgType, out var handler)) return false;
            handler(new NetworkMessage { conn = conn, reader = new NetworkReader(writer.stream.ToArray()) });
            return true;
        }
    }

    /// <summary>
    /// The server's end of a client's connection: what it sends reaches that client.
    /// </summary>
    public sealed class NetworkConnection
    {
        private readonly NetworkClient client;
        internal NetworkConnection(NetworkClient client) { this.client = client; }
        public bool Send(short msgType, MessageBase msg) => NetworkMessage.Deliver(client.handlers, msgType, msg, null);
    }

    public static class NetworkServer
    {
        public static bool active;
        internal static readonly Dictionary<short, Action<NetworkMessage>> handlers = new();
        public static void RegisterHandler(short msgType, Action<NetworkMessage> handler) => handlers[msgType] = handler;
    }

    public sealed class NetworkClient
    {
        public static bool active;
        public static readonly List<NetworkClient> allClients = new();
        internal readonly Dictionary<short, Action<NetworkMessage>> handlers = new();
        public bool isConnected;
        public NetworkClient() { allClients.Add(this); }
        public void RegisterHandler(short msgType, Action<NetworkMessage> handler) => handlers[msgType] = handler;
        public bool Send(short msgType, MessageBase message) => NetworkMessage.Deliver(NetworkServer.handlers, msgType, message, new NetworkConnection(this));
    }

    public static class ClientScene
    {
        /// <summary>
        /// The client's copies of networked objects, by network id.
        /// </summary>
        public static readonly Dictionary<NetworkInstanceId, GameObject> objects = new();
        public static GameObject FindLocalObject(NetworkInstanceId netId) => objects.TryGetValue(netId, out var obj) ? obj : null;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkInstanceId netId;
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    /// <summary>
    /// A load that the stand-in completes at once; Release makes every copy of the handle invalid.
    /// </summary>
    public struct AsyncOperationHandle<T>
    {
        internal sealed class Operation { public T result; public bool released; }
        internal readonly Operation operation;
        internal AsyncOperationHandle(T result) { operation = new Operation { result = result }; }
        public bool IsValid() => operation != null && !operation.released;
        public T Result => operation.result;
        public T WaitForCompletion() => Result;
        public event Action<AsyncOperationHandle<T>> Completed { add => value(this); remove { } }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        /// <summary>
        /// The game's catalog: each key holds the asset that the game registered under it.
        /// </summary>
        public static readonly Dictionary<object, object> catalog = new();
        /// <summary>
        /// An unknown key gives a valid handle whose Result is the default value; Addressables
        /// fails the operation with an InvalidKeyException instead.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) => new(catalog.TryGetValue(key, out var asset) ? (T)asset : default);
        public static void Release<T>(AsyncOperationHandle<T> handle) => handle.operation.released = true;
    }
}
