/*
 * Wraps the argument array in a list that stays fixed after construction and answers lookups
 * against it. It can test whether a flag is present, return the token after a long (--key) or
 * short (-key) flag, collect repeated name/value pairs after a marker, and read a token by
 * position.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MIRIVIA
{
    public class CommandLineParser
    {
        private readonly List<string> m_lArgs;
            
        public CommandLineParser(string[] args)
        {
            // Rejecting null or empty input here lets every lookup assume at least one argument.
            if (args == null || args.Length == 0)
            {
                throw new ArgumentException("Cannot run the program without arguments.");
            }
            m_lArgs = args.ToList();
        }

        /// <summary>
        /// The long form is checked first, so it wins when both forms appear. The token after the
        /// flag is returned whatever it is, even another flag. A flag in last position has no
        /// value, so ["-o"] gives null.
        /// </summary>
        public string GetStringArgument(string strKey, string strShortKey)
        {
            if (strKey != null)
            {
                var i = m_lArgs.IndexOf("--" + strKey);
                if (i >= 0 && m_lArgs.Count > i + 1)
                {
                    return m_lArgs[i + 1];
                }
            }
            if (strShortKey != null)
            {
                var i = m_lArgs.IndexOf("-" + strShortKey);
                if (i >= 0 && m_lArgs.Count > i + 1)
                {
                    return m_lArgs[i + 1];
                }
            }
            return null;
        }

        /// <summary>
        /// The keys are matched exactly as given, with no dash added, so callers pass
        /// "--stringparam" themselves. Each match takes the next two tokens as name and value, and
        /// the pre-increments skip them. For ["-sp","a","1","-sp","b"], the second match has one
        /// follower, so scanning stops with one pair.
        /// </summary>
        public List<Tuple<string, string>> GetStrParams(string strKey, string strShortKey)
        {
            var lListOfParams = new List<Tuple<string, string>>();
            for (var i = 0; i < m_lArgs.Count; i++)
            {
                if ((strKey != null && m_lArgs[i] == strKey) || (strShortKey != null && m_lArgs[i] == strShortKey))
                {
                    if (m_lArgs.Count < i + 3)
                    {
                        break;
                    }
                    var strName = m_lArgs[++i];
                    var strVal = m_lArgs[++i];
                    lListOfParams.Add(new Tuple<string, string>(strName, strVal));
                }
            }
            return lListOfParams;
        }

        public bool ExistArgument(string strKey, string strShortKey)
        {
            return (strKey != null && m_lArgs.Contains("--" + strKey))
                   || (strShortKey != null && m_lArgs.Contains("-" + strShortKey));
        }

        public string GetArgumentByIndex(int idx)
        {
            if (idx < 0 || idx > m_lArgs.Count - 1)
            {
                return null;
            }
            return m_lArgs.ElementAt(idx);
        }

        public int GetArgsCount()
        {
            return m_lArgs.Count;
        }
    }
}
