// Stand-in for ScriptHookVDotNet's GTA.Native.Function and InputArgument: each call is
// answered by the stand-in world (SHVDN.GameWorld); a native it does not hold is refused.
using System;
using GTA.Math;

namespace GTA.Native
{
    public sealed class InputArgument
    {
        internal readonly object Value;

        private InputArgument(object value)
        {
            Value = value;
        }

        public static implicit operator InputArgument(bool value) => new InputArgument(value);
        public static implicit operator InputArgument(int value) => new InputArgument(value);
        public static implicit operator InputArgument(float value) => new InputArgument(value);
        public static implicit operator InputArgument(string value) => new InputArgument(value);
        public static implicit operator InputArgument(Entity value) => new InputArgument(value == null ? 0 : value.Handle);
        public static implicit operator InputArgument(Player value) => new InputArgument(value.Handle);
        public static implicit operator InputArgument(Model value) => new InputArgument(value.Hash);
    }

    public static class Function
    {
        public static void Call(Hash hash, params InputArgument[] arguments)
        {
            SHVDN.GameWorld.Native(hash, arguments);
        }

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            object result = SHVDN.GameWorld.Native(hash, arguments);
            if (typeof(T) == typeof(Vector3) || result is T) return (T)result;
            return (T)Convert.ChangeType(result, typeof(T));
        }
    }
}
