// Stand-in for the host: COM helpers of the document retrievers.
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        /// <summary>The running object registered for the ProgID, as COM's running object table gives it.</summary>
        public static object GetActiveObject(string progId)
        {
            if (!OperatingSystem.IsWindows())
                throw new COMException($"Operation unavailable: no running object for {progId}", MK_E_UNAVAILABLE);
            CLSIDFromProgID(progId, out var clsid);
            GetActiveObject(ref clsid, IntPtr.Zero, out var instance);
            return instance;
        }

        [DllImport("ole32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void CLSIDFromProgID(string progId, out Guid clsid);

        [DllImport("oleaut32.dll", PreserveSig = false)]
        private static extern void GetActiveObject(ref Guid clsid, IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object instance);
    }

    public static class ReflectionDynamicWrapperExtension
    {
        public static dynamic AsDynamic(object target) => new ReflectionDynamicWrapper(target);

        /// <summary>Reaches the wrapped object's members by name through late binding.</summary>
        private sealed class ReflectionDynamicWrapper(object target) : DynamicObject
        {
            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = target.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty, null, target, null);
                return true;
            }

            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                result = target.GetType().InvokeMember(binder.Name, BindingFlags.InvokeMethod, null, target, args);
                return true;
            }
        }
    }
}
