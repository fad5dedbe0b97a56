/*
 * Declares two attributes that carry nullability data as raw bytes. NullableAttribute holds an
 * array of flags for classes, members, parameters and return values. NullableContextAttribute
 * holds a single flag for types, delegates and methods. Neither can be applied twice to the same
 * target or passes to derived types.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(
        AttributeTargets.Class | 
        AttributeTargets.Event | 
        AttributeTargets.Field | 
        AttributeTargets.GenericParameter | 
        AttributeTargets.Parameter | 
        AttributeTargets.Property | 
        AttributeTargets.ReturnValue,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte b)
        {
            // A single byte is wrapped in a one-element array, so NullableFlags is an array with
            // either constructor.
            NullableFlags = new byte[] { b };
        }

        public NullableAttribute(byte[] bytes)
        {
            // The caller's array is stored as given, without a copy.
            NullableFlags = bytes;
        }
    }

    [AttributeUsage(
        AttributeTargets.Class | 
        AttributeTargets.Delegate | 
        AttributeTargets.Interface | 
        AttributeTargets.Method | 
        AttributeTargets.Struct,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;

        public NullableContextAttribute(byte b)
        {
            Flag = b;
        }
    }
}
