// Stands in for the IL2CPP interop layer (Il2CppInterop.Runtime, Il2CppSystem) and the game's networking (Il2CppFishNet).
namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"Can't cast object of type {GetType().FullName} to type {typeof(T).FullName}");
    }
}

namespace Il2CppInterop.Runtime
{
    using Il2CppInterop.Runtime.InteropTypes;

    public static class DelegateSupport
    {
        /// <summary>Wraps a managed delegate in the IL2CPP delegate type TIl2Cpp; both must take the same number of arguments.</summary>
        public static TIl2Cpp? ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : Il2CppObjectBase
        {
            if (@delegate is null) return null;
            if (!typeof(Il2CppSystem.Delegate).IsAssignableFrom(typeof(TIl2Cpp)) || typeof(TIl2Cpp).IsAbstract)
                throw new ArgumentException($"Type {typeof(TIl2Cpp).FullName} is not a concrete IL2CPP delegate type.");
            int wanted = typeof(TIl2Cpp).GetMethod("Invoke")?.GetParameters().Length ?? -1;
            if (wanted != @delegate.GetType().GetMethod("Invoke")!.GetParameters().Length)
                throw new ArgumentException($"Managed delegate does not match the signature of {typeof(TIl2Cpp).FullName}.");
            // Unlike Il2CppInterop, which builds a native IL2CPP delegate, this stub creates a
            // managed instance and keeps the delegate in its handler list, checking only parameter
            // counts.
            var converted = (Il2CppSystem.Delegate)Activator.CreateInstance(typeof(TIl2Cpp), nonPublic: true)!;
            converted.Handlers.Add(@delegate);
            return (TIl2Cpp)(Il2CppObjectBase)converted;
        }
    }
}

namespace Il2CppSystem
{
    using Il2CppInterop.Runtime.InteropTypes;

    public class Object : Il2CppObjectBase { }

    /// <summary>An IL2CPP delegate: an ordered list of managed handlers.</summary>
    public abstract class Delegate : Object
    {
        internal readonly List<System.Delegate> Handlers = new();

        public static Delegate? Combine(Delegate? a, Delegate? b)
        {
            if (a is null) return b;
            if (b is null) return a;
            if (a.GetType() != b.GetType()) throw new ArgumentException("Delegates must be of the same type.");
            return a.With(a.Handlers.Concat(b.Handlers));
        }

        /// <summary>Removes the last occurrence of value's handler list from source; null when nothing is left.</summary>
        public static Delegate? Remove(Delegate? source, Delegate? value)
        {
            if (source is null || value is null || value.Handlers.Count == 0) return source;
            int n = value.Handlers.Count;
            for (int start = source.Handlers.Count - n; start >= 0; start--)
            {
                if (!source.Handlers.Skip(start).Take(n).SequenceEqual(value.Handlers)) continue;
                var rest = source.Handlers.Take(start).Concat(source.Handlers.Skip(start + n)).ToList();
                return rest.Count == 0 ? null : source.With(rest);
            }
            return source;
        }

        private Delegate With(IEnumerable<System.Delegate> handlers)
        {
            var copy = (Delegate)Activator.CreateInstance(GetType(), nonPublic: true)!;
            copy.Handlers.AddRange(handlers);
            return copy;
        }

        protected void InvokeHandlers(params object?[] args)
        {
            foreach (var handler in Handlers.ToArray()) handler.DynamicInvoke(args);
        }
    }

    public abstract class MulticastDelegate : Delegate { }

    public sealed class Action : MulticastDelegate
    {
        public void Invoke() => InvokeHandlers();
    }

    public sealed class Action<T> : MulticastDelegate
    {
        public void Invoke(T obj) => InvokeHandlers(obj);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>
    /// This stub derives from the .NET list, whereas the real Il2CppSystem list wraps a native
    /// IL2CPP list.
    /// </summary>
    public class List<T> : System.Collections.Generic.List<T> { }
}

namespace Il2CppFishNet
{
    /// <summary>
    /// In this stub IsServer is a plain settable flag, while in FishNet it is read-only and follows
    /// the network manager.
    /// </summary>
    public static class InstanceFinder
    {
        /// <summary>Whether this game instance is the server (the host sets it; true for a single-player game).</summary>
        public static bool IsServer { get; set; }
    }
}

namespace Il2CppFishNet.Object
{
    public class NetworkObject : UnityEngine.MonoBehaviour { }

    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public NetworkObject? NetworkObject => GetComponent<NetworkObject>();
    }
}
