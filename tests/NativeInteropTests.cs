/*
 * Tests the interop types: MetadataField's encoding default, marshal_context's clean-up of what it
 * holds, and WideString copy and release on raw memory. The WideString test lays out a string by
 * hand in 28 bytes: a character pointer at offset 0, the length at 16 and the capacity at 20. The
 * characters are read through that pointer only when the capacity is at least 8, the same rule
 * Module1.assign uses.
 */
using System;
using System.Runtime.InteropServices;
using msclr.interop;
using NativeInterop;
using Xunit;

namespace Tests
{
    public class NativeInteropTests
    {
        [Fact]
        public void MetadataFieldEncodesAsGivenOrNone()
        {
            // Without an encoding argument, a field is expected to get NONE.
            Assert.Equal(StringEncoding.NONE, new MetadataField("Title", "Stone").Encoding);
            var field = new MetadataField("Notes", "<b>", StringEncoding.CDATA);
            Assert.Equal(StringEncoding.CDATA, field.Encoding);
            Assert.Equal("Notes", field.FieldName);
            Assert.Equal("<b>", field.Value);
        }

        private class Counted : IDisposable
        {
            public int Disposed;
            public void Dispose() { Disposed++; }
        }

        [Fact]
        public unsafe void MarshalContextDisposesWhatItHolds()
        {
            char* text;
            var counted = new Counted();
            var context = new marshal_context();
            // The holder points text at a native copy of "stone". The plain string added next is
            // not IDisposable, and Dispose is expected to get past it and still dispose counted
            // once.
            context._clean_up_list.AddLast(new HGlobalStringHolder(&text, "stone"));
            context._clean_up_list.AddLast("not disposable");
            context._clean_up_list.AddLast(counted);
            Assert.Equal("stone", new string(text));

            context.Dispose();
            Assert.Equal(1, counted.Disposed);
        }

        [Theory]
        [InlineData("short")]
        [InlineData("a text longer than seven characters")]
        public unsafe void WideStringCopiesTextAndReleasesToEmpty(string text)
        {
            // Both blocks are 28 bytes, enough for the layout. The source capacity is set to at
            // least 8 so that even the short text is read through the pointer.
            var source = stackalloc byte[28];
            var target = stackalloc byte[28];
            *(char**)source = (char*)Marshal.StringToHGlobalUni(text);
            *(int*)(source + 16) = text.Length;
            *(int*)(source + 20) = Math.Max(8, text.Length);

            std.WideString.CopyInit((std.WideString*)target, (std.WideString*)source);
            // The copy follows the same inline-or-pointer rule as the source: a capacity of 8 or
            // more means the characters live behind the pointer.
            char* copied = *(int*)(target + 20) >= 8 ? *(char**)target : (char*)target;
            Assert.Equal(text, new string(copied, 0, *(int*)(target + 16)));

            std.WideString.Release((std.WideString*)target);
            // After Release the target is expected to be an empty inline string, with capacity 7
            // and length 0.
            Assert.Equal(7, *(int*)(target + 20));
            Assert.Equal(0, *(int*)(target + 16));
            // The source also holds a heap pointer, from StringToHGlobalUni, so it is released as
            // well.
            std.WideString.Release((std.WideString*)source);
        }
    }
}
