/*
 * Holds a 64-bit identifier as two 32-bit halves for native interop. It converts implicitly to and
 * from ulong and its decimal string.
 */
using System;
using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.Shared.Tape.TSM
   {
   [StructLayout(LayoutKind.Sequential, Pack=8)]
   [Serializable]
   public struct Struct64
      {
      public static implicit operator string(Struct64 value)
         {
         return ((ulong)value).ToString();
         }
      public static implicit operator Struct64(string value)
         {
         ulong x;
         // Text that is not numeric, or that exceeds the ulong range, raises InvalidCastException.
         if (ulong.TryParse(value, out x))
            return (Struct64)x;
         throw new InvalidCastException();
         }

      public static implicit operator ulong(Struct64 value)
         {
         // For hi = 1 and lo = 2, the result is 1 << 32 | 2 = 4294967298.
         ulong x = value.hi;
         x <<= 32;
         x |= value.lo;
         return x;
         }

      public static implicit operator Struct64(ulong value)
         {
         Struct64 sb;
         // Shifting left and then right by 32 clears the upper half, keeping only the low 32 bits.
         sb.lo = (uint)(value << 32 >> 32);
         sb.hi = (uint)(value >> 32);
         return sb;
         }
      public override string ToString()
         {
         return ((ulong)this).ToString();
         }
      public uint hi;
      public uint lo;
      }
   }
