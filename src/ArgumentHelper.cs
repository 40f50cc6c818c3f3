/*
 * Gathers small helpers for argument checks, clamping, matching, hashing, copying streams, closing
 * streams and cloning objects. The static constructor emits a cpblk-based dynamic method once and
 * stores it in memcpy_delegate, which CopyMemory then calls for raw block copies. Field-by-field
 * serialization goes through SerializeType and DeserializeType. These key each field as its type
 * name plus "+" plus the field name, and walk up the base classes until System.Object. Clone
 * round-trips a value through BinaryFormatter with SerializableTypeSurrogateSelector, so types not
 * marked serializable are still copied field by field. CloneMembers clones the source that way,
 * then moves its fields onto the target through one shared SerializationInfo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;


namespace Melretro.SQLsafe.Shared
{
  public static partial class ArgumentHelper
  {
    #region Unsafe Methods

    [DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    private static extern unsafe void* memcpy(void* dest, void* src, UInt64 bytes);

    /// <summary>
    /// Shape of the emitted block copy: destination, source and a byte count passed as an unsigned
    /// 32-bit value.
    /// </summary>
    private unsafe delegate void MemCopy(void* dest, void* src, UInt32 bytes);

    /// <summary>
    /// Assigned once by the static constructor, so it is ready before any call to CopyMemory.
    /// </summary>
    private static MemCopy memcpy_delegate;

    /// <summary>
    /// Builds a dynamic method owned by ArgumentHelper whose body pushes destination, source and
    /// count, runs one cpblk and returns, then binds it to MemCopy.
    /// </summary>
    static ArgumentHelper()
    {
      //create unsafe method for memcpy
      DynamicMethod memcpy_method = new DynamicMethod(string.Empty, typeof(void),
        new Type[] { typeof(void*), typeof(void*), typeof(uint) }, typeof(ArgumentHelper));
      ILGenerator il = memcpy_method.GetILGenerator();
      
      il.Emit(OpCodes.Ldarg_0);
      il.Emit(OpCodes.Ldarg_1);
      il.Emit(OpCodes.Ldarg_2);
      //just hack it and slap on an unaligned prefix
      if (IntPtr.Size == 8)
        il.Emit(OpCodes.Unaligned, (byte)1);
      // Copies count bytes from source to destination; on 64-bit processes the unaligned.1 prefix
      // emitted just before it tells the runtime that neither pointer may be aligned.
      il.Emit(OpCodes.Cpblk);
      il.Emit(OpCodes.Ret);

      memcpy_delegate = (MemCopy)memcpy_method.CreateDelegate(typeof(MemCopy));
    }
    #endregion Unsafe Methods

    /// <summary>
    /// Ensure a value is in the given range
    /// </summary>
    /// <param name="value">value to test</param>
    /// <param name="min">minimum limit</param>
    /// <param name="max">maximum limit</param>
    /// <returns>the value or min or max if value is outside the range</returns>
    public static int GetWithinRange(int value, int min, int max)
    {
      // Raises the value to min, then lowers it to max. Value 5 with range 0 to 3 gives
      // Max(5,0)=5, then Min(5,3)=3, and -2 gives 0. If min exceeds max, the result is always max.
      return Math.Min(Math.Max(value, min), max);
    }

    /// <summary>
    /// Ensure a value is in the given range
    /// </summary>
    /// <param name="value">value to test</param>
    /// <param name="min">minimum limit</param>
    /// <param name="max">maximum limit</param>
    /// <returns>the value or min or max if value is outside the range</returns>
    public static long GetWithinRange(long value, long min, long max)
    {
      return Math.Min(Math.Max(value, min), max);
    }
    
    /// <summary>
    /// Ensure a value is in the given range
    /// </summary>
    /// <param name="value">value to test</param>
    /// <param name="min">minimum limit</param>
    /// <param name="max">maximum limit</param>
    /// <returns>the value or min or max if value is outside the range</returns>
    public static decimal GetWithinRange(decimal value, decimal min, decimal max)
    {
      return Math.Min(Math.Max(value, min), max);
    }

    /// <summary>
    /// Joins the messages of the exception and every inner exception, outermost first, by recursing
    /// through InnerException; a null exception yields an empty string.
    /// </summary>
    public static string GetAllExceptionMessages(Exception e)
    {
      if (e == null) return string.Empty;

      var strBuilder = new StringBuilder();

      strBuilder.Append(e.Message);
      // Each message is followed by a blank line, so an outer and inner pair gives
      // "Outer\r\n\r\nInner\r\n\r\n", trailing break included.
      strBuilder.Append("\r\n\r\n");

      if (null != e.InnerException)
      {
        strBuilder.Append(GetAllExceptionMessages(e.InnerException));
      }

      return strBuilder.ToString();
    }

    public static void AssertNotNull<T>(T arg, string argName)
      where T : class
    {
      if (null == arg)
      {
        throw new ArgumentNullException(argName);
      }
    }

    /// <summary>
    /// Both null and "" fail, while a whitespace-only string passes.
    /// </summary>
    public static void AssertNotNullOrEmpty(string arg, string argName)
    {
      if (string.IsNullOrEmpty(arg))
      {
        throw new ArgumentException("Cannot be null or empty.", argName);
      }
    }

    /// <summary>
    /// Inclusive at both ends: with min 1 and max 10, both 1 and 10 pass, while 0 or 11 throws with
    /// a message naming the bound that was crossed.
    /// </summary>
    public static void AssertNotOutOfRange(int value, int min, int max, string name)
    {
      if (value < min)
      {
        throw new ArgumentOutOfRangeException(name, value, string.Format("{0} ({1}) cannot be less than {2}.", name, value, min));
      }

      if (value > max)
      {
        throw new ArgumentOutOfRangeException(name, value, string.Format("{0} ({1}) cannot be greater than {2}.", name, value, max));
      }
    }

    /// <summary>
    /// Accepts only 0 to Count - 1, so an empty collection rejects every index. A null collection
    /// is reported under the fixed name "collection", not under name.
    /// </summary>
    public static void AssertNotOutOfRange(ICollection collection, int index, string name)
    {
      if (collection == null)
      {
        throw new ArgumentNullException("collection");
      }

      if (index < 0)
      {
        throw new ArgumentOutOfRangeException(name, index, string.Format("{0} ({1}) cannot be less than 0.", name, index));
      }

      if (index >= collection.Count)
      {
        throw new ArgumentOutOfRangeException(name, index, string.Format("{0} ({1}) cannot be greater than {2}.", name, index, collection.Count - 1));
      }
    }

    public static void AssertEnumMember<T>(T enumValue)
      where T : struct
    {
      if (!Enum.IsDefined(enumValue.GetType(), enumValue))
      {
        throw new ArgumentException(string.Format("Enum value {0} is not defined for enumeration {1}.", enumValue, enumValue.GetType().FullName));
      }
    }

    /// <summary>
    /// Null equals only null; otherwise EqualityComparer&lt;T&gt;.Default decides, using
    /// IEquatable&lt;T&gt;.Equals when T implements it and Equals otherwise.
    /// </summary>
    public static bool AreEqual<T>(T x, T y)
      where T : class
    {
      if(x == null)
      {
        return y == null;
      }

      IEqualityComparer<T> comparer = EqualityComparer<T>.Default;
      return comparer.Equals(x, y);
    }
        
    public static bool AnyMatch(string match, params string[] tests)
    {
      // This overload always ignores case.
      return AnyMatch(match, false, tests);
    }

    /// <summary>
    /// Returns true on the first entry of tests equal to match, ignoring case unless caseSensitive
    /// is set; a null match or an empty tests list returns false.
    /// </summary>
    public static bool AnyMatch(string match, bool caseSensitive, params string[] tests)
    {
      if (null != match && tests.Length > 0)
      {
        foreach (string test in tests)
        {
          // The third argument of string.Compare means ignoreCase, hence the negation.
          if (0 == string.Compare(test, match, !caseSensitive))
          {
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Tries every pair of matches and tests, always ignoring case, and stops at the first equal
    /// pair; a null matches sequence returns false.
    /// </summary>
    public static bool AnyMatch(IEnumerable<string> matches, params string[] tests)
    {
      if (matches != null && tests.Length > 0)
      {
        foreach (string match in matches)
        {
          foreach (string test in tests)
          {
            if (0 == string.Compare(test, match, true))
            {
              return true;
            }
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Writes each item's ToString with the separator only between items, so 1, 2, 3 with ", "
    /// gives "1, 2, 3" and an empty sequence gives "". A null or empty separator is rejected before
    /// anything is enumerated.
    /// </summary>
    public static string GetStringList<T>(IEnumerable<T> items, string seperator)
    {
      AssertNotNullOrEmpty(seperator, "seperator");

      var sb = new StringBuilder();
      int i = 0;
      
      foreach (var item in items)
      {
        // i counts the items written so far, so only the first item has no separator before it.
        if (i > 0)
        {
          sb.Append(seperator);
        }

        sb.Append(item.ToString());
        i++;
      }

      return sb.ToString();
    }

    /// <summary>
    /// Hyphens first become underscores, so "read-only" can match a member named read_only. An
    /// exact name is tried first, then every member name is compared ignoring case. Only names
    /// match, so a numeric string returns false with value set to default(T).
    /// </summary>
    public static bool TryParseEnum<T>(string enumName, out T value)
    {
      enumName = enumName.Replace('-', '_');

      // Enum.IsDefined with a string is case-sensitive, which is why the loop below exists for
      // other casings.
      if (Enum.IsDefined(typeof(T), enumName))
      {
        value = (T)Enum.Parse(typeof(T), enumName, true);
        return true;
      }

      foreach (string name in Enum.GetNames(typeof(T)))
      {
        if (name.Equals(enumName, StringComparison.OrdinalIgnoreCase))
        {
          // Parses the declared name that was found, so the result is exactly that member.
          value = (T)Enum.Parse(typeof(T), name);
          return true;
        }
      }

      value = default(T);
      return false;
    }

    /// <summary>
    /// Deep copy by a BinaryFormatter round trip through memory; every object in the graph must be
    /// serializable or Serialize throws.
    /// </summary>
    public static T CloneSerializableObject<T>(T original)
    {
      using (var stm = new MemoryStream())
      {
        var bf = new BinaryFormatter();
        bf.Serialize(stm, original);
        // Rewinds to the start, because writing leaves the position at the end.
        stm.Seek(0, SeekOrigin.Begin);

        return (T) bf.Deserialize(stm);
      }
    }

    /// <summary>
    /// Combines fields in order. It starts at 23, and for each field it multiplies by 32 through
    /// the shift, then by 37, then XORs in the field's hash, with null counted as 0. One field with
    /// hash 7 gives 23 &lt;&lt; 5 = 736, 736 * 37 = 27232, 27232 ^ 7 = 27239.
    /// </summary>
    public static int GetHashCode(params object[] fields)
    {
      int hash = 23;
      
      for (int i = 0; i < fields.Length; i++)
      {
        hash = ((hash << 5) * 37) ^ ((fields[i] != null) ? fields[i].GetHashCode() : 0) ;
      }

      return hash;
    }
    
    /// <summary>
    /// Copies from the current position of inStream to its end in chunks of up to 64 KiB, stopping
    /// when Read returns 0; neither stream is flushed, rewound or closed.
    /// </summary>
    public static void CopyStream(Stream inStream, Stream outStream)
    {
      const int buf_len = 65536;
      byte[] buffer = new byte[buf_len];

      int r = inStream.Read(buffer, 0, buffer.Length);

      while (r > 0)
      {
        outStream.Write(buffer, 0, r);
        r = inStream.Read(buffer, 0, buffer.Length);
      }
    }

    /// <summary>
    /// Copies length bytes and reports whether that many arrived; it returns false when inStream
    /// ends first.
    /// </summary>
    public static bool CopyStream(Stream inStream, Stream outStream, int length)
    {
      const int buf_len = 65536;
      byte[] buffer = new byte[buf_len];

      int sum = 0;
      int r = 0;
      // Each read asks for no more than is still owed, so no byte past length is taken from
      // inStream; for length 100000 the reads ask for 65536 and then at most 34464.
      r += inStream.Read(buffer, 0, Math.Min(buffer.Length, length));
      sum += r;

      while ((r > 0) && (sum <= length))
      {
        outStream.Write(buffer, 0, r);

        // Returns once the full count is written, without another read.
        if (sum == length)
        {
          return true;
        }

        r = inStream.Read(buffer, 0, Math.Min(buffer.Length, length - sum));
        sum += r;
      }

      // Reached when a read returns 0; a length of 0 requests zero bytes, skips the loop and
      // returns true.
      return sum == length;
    }
    
    /// <summary>
    /// Writes the fields of the base class and every class above it, leaving out fields declared by
    /// the object's own class.
    /// </summary>
    public static void SerializeBaseType(object obj, SerializationInfo info, StreamingContext context)
    {
      Type type = obj.GetType().BaseType;

      SerializeType(obj, type, info, context, true);
    }

    /// <summary>
    /// When serializeSelf is true the walk starts at the runtime type, so its own fields are
    /// included too.
    /// </summary>
    public static void SerializeBaseType(object obj, bool serializeSelf, SerializationInfo info, StreamingContext context)
    {
      Type type = serializeSelf ? obj.GetType() : obj.GetType().BaseType;

      SerializeType(obj, type, info, context, true);
    }

    /// <summary>
    /// Adds every instance field declared on type, public or not, except those marked
    /// NonSerialized, then continues with the base type when serializeBaseType is set; reaching
    /// System.Object ends the walk.
    /// </summary>
    private static void SerializeType(object obj, Type type, SerializationInfo info, StreamingContext context, bool serializeBaseType)
    {
      if (type == typeof(object))
      {
        return;
      }

      BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic |
        BindingFlags.Instance | BindingFlags.DeclaredOnly;
      FieldInfo[] fields = type.GetFields(flags);
      foreach (FieldInfo field in fields)
      {
        if (field.IsNotSerialized)
          continue;

        // Prefixing the declaring type's short name keeps a base-class field apart from a
        // same-named field in a derived class, as "Base+_id" and "Derived+_id".
        string qualifiedFieldName = type.Name + "+" + field.Name;
        info.AddValue(qualifiedFieldName, field.GetValue(obj));
      }
      if (serializeBaseType)
        SerializeType(obj, type.BaseType, info, context, true);
    }

    public static void DeserializeBaseType(object obj, SerializationInfo info, StreamingContext context)
    {
      Type type = obj.GetType().BaseType;

      DeserializeType(obj, type, info, context, true);
    }

    public static void DeserializeBaseType(object obj, bool deserializeSelf, SerializationInfo info, StreamingContext context)
    {
      Type type = deserializeSelf ? obj.GetType() : obj.GetType().BaseType;

      DeserializeType(obj, type, info, context, true);
    }

    /// <summary>
    /// Mirror of SerializeType: fills each non-NonSerialized field of type from the entry with the
    /// same qualified key, then moves on to the base type.
    /// </summary>
    private static void DeserializeType(object obj, Type type, SerializationInfo info, StreamingContext context, bool deserializeBaseType)
    {
      if (type == typeof(object))
      {
        return;
      }

      // Gathers the keys present in info first, because SerializationInfo.GetValue throws for a
      // missing name; fields with no entry keep their current value.
      Dictionary<string, SurrogateKey> membersFound = new Dictionary<string, SurrogateKey>(info.MemberCount, StringComparer.Ordinal);
      SerializationInfoEnumerator enumerator = info.GetEnumerator();
      while (enumerator.MoveNext())
      {
        membersFound[enumerator.Name] = SurrogateKey.Default;
      }

      BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic |
        BindingFlags.Instance | BindingFlags.DeclaredOnly;
      FieldInfo[] fields = type.GetFields(flags);
      foreach (FieldInfo field in fields)
      {
        if (field.IsNotSerialized)
          continue;

        string qualifiedFieldName = type.Name + "+" + field.Name;
        if (membersFound.ContainsKey(qualifiedFieldName))
        {
          // GetValue converts the stored value to the field's declared type.
          object value = info.GetValue(qualifiedFieldName, field.FieldType);
          field.SetValue(obj, value);
        }
      }
      if (deserializeBaseType)
        DeserializeType(obj, type.BaseType, info, context, true);
    }

    /// <summary>
    /// Closes a possibly null stream and never lets an exception escape. When Close fails on a
    /// FileStream, the handle is detached and closed directly; for any other stream the failure is
    /// only logged.
    /// </summary>
    public static void CloseStream<T>(T stream)
      where T : Stream
    {
      try
      {
        if (null != stream)
        {
          stream.Close();
        }
      }
      catch (Exception ex)
      {
        //the stream does not throw an exception when it thinks that it
        //it is opened...  it is probably the 30 second CloseAndShutAllOpenFilesInFolder job and the stream is closed between
        //the completion of the write and the close... this results in us
        //being unable to open dated files for a while...
        if (stream is FileStream)
        {
          try
          {
            // Reads the non-public _handle field of FileStream by reflection, then clears it so
            // the stream no longer holds the handle; this needs that field under that name, and
            // any failure lands in the inner catch.
            SafeHandle handle = (SafeHandle)typeof(FileStream).InvokeMember("_handle", BindingFlags.GetField | BindingFlags.Instance | BindingFlags.NonPublic, null, stream, null);
            typeof(FileStream).InvokeMember("_handle", BindingFlags.SetField | BindingFlags.Instance | BindingFlags.NonPublic, null, stream, new object[] { null });
            
            if (handle != null)
            {
              handle.Close();
            }

            // With the handle removed and closed, the stream's finalizer is suppressed so it does
            // not run for this object.
            GC.SuppressFinalize(stream);

            Logger.DebugFormat("SQLsafe forcefully closed the file.");
          }
          catch (Exception closeException)
          {
            Logger.DebugFormat("Error during closure of FileStream handle.  {0}", closeException.Message);
          }
        }
        else
        {
          Logger.ErrorFormat("Error during closure of {0}.  {1}", typeof(T).Name, ex.Message);
        }
      }
    }
    
    /// <summary>
    /// Like CloneSerializableObject, but the surrogate selector lets the formatter copy types not
    /// marked serializable by copying their fields directly.
    /// </summary>
    public static T Clone<T>(T value)
    {
      using (var stream = new MemoryStream())
      {
        var formatter = new BinaryFormatter();
        formatter.SurrogateSelector = new SerializableTypeSurrogateSelector();
        formatter.Serialize(stream, value);

        stream.Seek(0, SeekOrigin.Begin);

        return (T)formatter.Deserialize(stream);
      }
    }

    /// <summary>
    /// Copies the fields of typeof(T), and of its base classes when recursive is set, from source
    /// onto target. Because source is cloned first, target gets copies rather than references
    /// shared with source. Fields are chosen by the static type T, not the runtime type, and
    /// NonSerialized fields stay untouched.
    /// </summary>
    public static void CloneMembers<T>(T target, T source, bool recursive)
    {
      SerializationInfo info = new SerializationInfo(typeof(T), new FormatterConverter());
      SerializeType(Clone(source), typeof(T), info, new StreamingContext(StreamingContextStates.All), recursive);
      // Reads back from the same info, so both calls must walk the same types with the same
      // recursive flag.
      DeserializeType(target, typeof(T), info, new StreamingContext(StreamingContextStates.All), recursive);
    }

    /// <summary>
    /// Invokes d late-bound with the given arguments and swallows any exception, logging it at
    /// debug level; a null delegate does nothing and any return value is discarded.
    /// </summary>
    public static void DurableInvoke(Delegate d, params object[] p)
    {
      if (d != null)
      {
        try
        {
          d.DynamicInvoke(p);
        }
        catch (TargetInvocationException tie)
        {
          // DynamicInvoke wraps exceptions thrown by the target in TargetInvocationException, so
          // the inner exception is logged to show the real error.
          Logger.DebugFormat("DurableCall:  Error executing {0}. [{1}] {2}\n{3}",
                              d.Method.Name, tie.InnerException.GetType().Name, tie.InnerException.Message, tie.InnerException.StackTrace);
        }
        catch (Exception ex)
        {
          Logger.DebugFormat("DurableCall:  Error executing {0}. [{1}] {2}\n{3}",
                              d.Method.Name, ex.GetType().Name, ex.Message, ex.StackTrace);
        }
      }
    }

    /// <summary>
    /// Creates a strongly typed delegate to a bound instance field through reflection.
    /// </summary>
    /// <remarks>
    /// This simply destroys the security model.  This totally by passes any access modifiers
    /// which is good for situations like setting the value of the backing store of a read-only property
    /// where no other setter exists.  Be careful though, this should always be used to modify the body
    /// of an already built object and generally not passed around in a peppermint patty wrapper
    /// of depending on it's behavior as a static, indisposable resource.
    /// </remarks>
    /// <typeparam name="TMember">Type of the member to set</typeparam>
    /// <typeparam name="TObject">Type of the object containing the member</typeparam>
    /// <param name="o">Instance to build the delegate for</param>
    /// <param name="memberName">The name of the member</param>
    /// <returns>Delegate to the mutator</returns>
    public static Action<TMember> CreateDelegateToSetInstancePrivateMember<TMember, TObject>(TObject o, string memberName)
    {
      Type type = typeof(TObject);
      Type memberType = typeof(TMember);

      Type[] genericTypeTokens = new Type[] { type, memberType };
      // The dynamic method takes (TObject, TMember) and is owned by TObject, which lets its IL
      // store into that type's non-public fields.
      DynamicMethod method = new DynamicMethod(string.Empty, null, genericTypeTokens, type);
      ILGenerator gen = method.GetILGenerator();
      
      // Only non-public instance fields are searched, so a public field is not found.
      FieldInfo member =
        typeof(TObject).GetField(memberName, BindingFlags.Instance | BindingFlags.NonPublic);

      gen.Emit(OpCodes.Ldarg_0);
      gen.Emit(OpCodes.Ldarg_1);
      gen.Emit(OpCodes.Stfld, member);
      gen.Emit(OpCodes.Ret);

      // Binding o as the first argument leaves a delegate that takes only the new value; every
      // call stores into that one instance.
      return (Action<TMember>)method.CreateDelegate(typeof(Action<TMember>), o);
    }
    
    public static unsafe void CopyMemory(IntPtr dest, IntPtr src, int count)
    {
      // Runs the emitted cpblk method on the raw addresses, with count passed as unsigned.
      memcpy_delegate((void*)dest, (void*)src, (uint)count);
    }

    #region Surrogates
    
    /// <summary>
    /// Empty value stored in DeserializeType's dictionary, so the dictionary works as a set of
    /// keys.
    /// </summary>
    private struct SurrogateKey
    {
      public static readonly SurrogateKey Default = new SurrogateKey();
    }

    private sealed partial class SerializableTypeSurrogateSelector : ISerializationSurrogate, ISurrogateSelector
    {
      /// <summary>
      /// True when FormatterServices offers GetSurrogateForCyclicalReference, checked by reflection
      /// once per process.
      /// </summary>
      private static readonly bool _useConstructors;
      
      private ISurrogateSelector _next;
      private ISerializationSurrogate _constructorSurrogate;

      static SerializableTypeSurrogateSelector()
      {
        _useConstructors = (null != typeof(FormatterServices).GetMethod("GetSurrogateForCyclicalReference", new Type[] { typeof(ISerializationSurrogate) }));
      }
      
      public SerializableTypeSurrogateSelector()
      {
        // When that method exists, the selector hands out the surrogate it returns for this
        // instance; otherwise it hands out itself.
        _constructorSurrogate = _useConstructors ? FormatterServices.GetSurrogateForCyclicalReference(this) : this;
      }
            
      #region ISerializationSurrogate Members

      public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
      {
        // Walks from the runtime type up to the class whose BaseType is null, so System.Object's
        // level is skipped. It adds every instance field declared at each level, NonSerialized
        // ones included, under the name from Qualify.
        for (Type current = obj.GetType(); current.BaseType != null; current = current.BaseType)
        {
          FieldInfo[] fields = current.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
          foreach (FieldInfo field in fields)
          {
            string qualifiedFieldName = SerializableTypeSurrogateSelector.Qualify(field);
            info.AddValue(qualifiedFieldName, field.GetValue(obj));
          }
        }
      }

      /// <summary>
      /// Reads back the same keys on the same walk, so every key written by GetObjectData must be
      /// present; fields are set on obj in place, and obj itself is returned.
      /// </summary>
      public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
      {
        for (Type current = obj.GetType(); current.BaseType != null; current = current.BaseType)
        {
          FieldInfo[] fields = current.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
          foreach (FieldInfo field in fields)
          {
            string qualifiedFieldName = SerializableTypeSurrogateSelector.Qualify(field);
            object value = info.GetValue(qualifiedFieldName, field.FieldType);
            field.SetValue(obj, value);
          }
        }

        return obj;
      }

      #endregion ISerializationSurrogate Members

      #region ISurrogateSelector Members

      public void ChainSelector(ISurrogateSelector selector)
      {
        // Stores the selector consulted for the types this one does not claim.
        _next = selector;
      }

      public ISurrogateSelector GetNextSelector()
      {
        return _next;
      }

      public ISerializationSurrogate GetSurrogate(Type type, StreamingContext context, out ISurrogateSelector selector)
      {
        // Serializable and pointer types go to the chained selector, or get no surrogate when none
        // is chained, so the formatter handles them normally; every other type is claimed by this
        // selector.
        if (type.IsSerializable || type.IsPointer)
        {
          if (_next == null)
          {
            selector = null;
            return null;
          }
          else
          {
            return _next.GetSurrogate(type, context, out selector);
          }
        }

        selector = this;
        return _constructorSurrogate;
      }


      #endregion ISurrogateSelector Members
    }

    #endregion Surrogates
  }
}
