using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;


namespace Melretro.SQLsafe.Shared.Tape.TSM
   {
    /// <summary>
    /// Contains the data contained in the Options File, as loaded from a
    /// standard TSM Options File.
    /// </summary>
   public sealed class OptionsFile
      {
      #region Fields and Constants
      /// <summary>
      /// Option names compare case-insensitively, so "TCPPORT" and "tcpport" share one list. Each
      /// list keeps values in file order so that first and last lookups are meaningful.
      /// </summary>
      private readonly Dictionary<string, List<string>> m_dictionary = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
      /// <summary>
      /// Shared zero-length result for GetAll on a missing option. Being empty, it can be handed
      /// out to every caller.
      /// </summary>
      private static readonly string[] EmptyString = new string[0];
      #endregion
      #region Constructors
      /// <summary>
      /// Instances come only from Read, so the dictionary is filled once and never changed
      /// afterwards.
      /// </summary>
      private OptionsFile()
         {
         }
      #endregion
      #region Public Methods
      /// <summary>
      /// Determines whether a value is assigned to the specified option.
      /// </summary>
      /// <param name="option">Name of the option <see cref="Option"/>.</param>
      /// <returns>Returns True if the option exists, even if the value assigned is empty.</returns>
      public bool Contains(string option)
         {
         // True even when every value recorded for the option is an empty string.
         return m_dictionary.ContainsKey(option);
         }
      /// <summary>
      /// Gets the first value assigned to the specified option.
      /// </summary>
      /// <param name="option">Name of the option <see cref="Option"/>.</param>
      /// <returns>Empty <see cref="string"/> if the option was not found.</returns>
      public string GetFirst(string option)
         {
         // A list is only created together with its first value, but the count check still guards
         // a list that ends up empty.
         if (m_dictionary.ContainsKey(option))
            {
            List<string> list = m_dictionary[option];
            if (list.Count > 0)
               return list[0];
            }
         return string.Empty;
         }
      /// <summary>
      /// Gets the last value assigned to the specified option.
      /// </summary>
      /// <param name="option">Name of the option <see cref="Option"/>.</param>
      /// <returns>Empty <see cref="string"/> if the option was not found.</returns>
      public string GetLast(string option)
         {
         // Used where a later line in the file should override an earlier one with the same option
         // name.
         if (m_dictionary.ContainsKey(option))
            {
            List<string> list = m_dictionary[option];
            if (list.Count > 0)
               return list[list.Count - 1];
            }
         return string.Empty;
         }
      /// <summary>
      /// Gets all values assigned to the specified option.
      /// </summary>
      /// <param name="option">Name of the option <see cref="Option"/>.</param>
      /// <returns>Empty array if the option was not found.</returns>
      public string[] GetAll(string option)
         {
         // Returns a copy, so callers cannot alter the stored values.
         if (m_dictionary.ContainsKey(option))
            return m_dictionary[option].ToArray();
         return EmptyString;
         }
      /// <summary>
      /// Yields an enumerable of the options in this options file.
      /// Enumerates all options by their name.  Because multiple options
      /// may exist in this options file under a single name, that option may
      /// appear in the output enumerable multiple times as well.
      /// </summary>
      public IEnumerable<KeyValuePair<string, string>> Options
         {
         // Deferred iterator, so the dictionary is read only when the caller enumerates. An option
         // with three values yields three pairs under the same name.
         get
            {
            foreach (KeyValuePair<string, List<string>> pair in m_dictionary)
               foreach (string optionValue in pair.Value)
                  yield return new KeyValuePair<string, string>(pair.Key, optionValue);
            }
         }
      /// <summary>
      /// Reads the specified options file.
      /// </summary>
      /// <param name="filename">Filename of the option to read</param>
      public static OptionsFile Read(string filename)
         {
         // Rejects a null or empty path before any file is opened.
         ArgumentHelper.AssertNotNullOrEmpty(filename, "filename");
         OptionsFile file = new OptionsFile();
         // Passing true lets the reader detect the encoding from a byte order mark.
         using (StreamReader sr = new StreamReader(filename, true))
            {
            string str = sr.ReadLine();
            while (str != null)
               {                                      // Get rid of leading spaces and tabs
               str = str.Trim();                       // Advance to the next space or option sepatator
               // The name ends at the first space or tab after trimming. For "TCPPORT  1500" the
               // split is at index 7 and the value trims to "1500".
               int lastIndex = str.IndexOfAny(new char[]{' ', '\t'});
               // A line with no separator, or with one only at the very end, holds no value and is
               // skipped. After Trim a trailing separator cannot remain, so in practice this means
               // "no separator found".
               if ((lastIndex > -1) && (lastIndex < (str.Length - 1)))
                  {
                  string option = str.Substring(0, lastIndex);
                  // The value is trimmed again so that runs of separators between name and value
                  // are dropped.
                  string value = str.Substring(lastIndex + 1, (str.Length - lastIndex) - 1).Trim();
                  // Repeated options append rather than replace, which keeps every occurrence.
                  if (file.m_dictionary.ContainsKey(option))
                     file.m_dictionary[option].Add(value);
                  else 
                     {
                     file.m_dictionary[option] = new List<string>(1);
                     file.m_dictionary[option].Add(value);
                     }
                  }
               str = sr.ReadLine();
               }
            }
         return file;
         }
      #endregion
      }
   }
