// Stand-in for Il2CppInterop's runtime: the managed wrapper of an IL2CPP object, with its native
// pointer (a unique fake address here) and TryCast.
namespace Il2CppInterop.Runtime.InteropTypes;

public class Il2CppObjectBase
{
    private static long _next = 0x1000;

    public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer != IntPtr.Zero ? pointer : new IntPtr(_next += 16);

    public IntPtr Pointer { get; }

    public T TryCast<T>() where T : Il2CppObjectBase => this as T;
}
