// Stand-in for the maker's command-line parser (xEngine.Framework.CommandLine): only what the query server calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace xEngine.Framework.CommandLine
{
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionAttribute : Attribute
    {
        public OptionAttribute(String longName_)
        {
            LongName = longName_;
        }

        public String LongName { get; private set; }
        public String HelpText { get; set; }
    }

    public class ParserSettings
    {
        public TextWriter HelpWriter { get; set; }
    }

    public class Parser
    {
        private readonly ParserSettings m_settings = new ParserSettings();

        public Parser(Action<ParserSettings> configure_)
        {
            configure_(m_settings);
        }

        /// <summary>
        /// "--name value" sets a String property, "--name" alone a Boolean one.
        /// An unknown option or a missing value writes the usage, calls onFail_ and returns false.
        /// </summary>
        public Boolean ParseArgumentsStrict(String[] args_, Object options_, Action onFail_)
        {
            var props = options_.GetType().GetProperties()
                .Select(p => new { Prop = p, Opt = p.GetCustomAttribute<OptionAttribute>() })
                .Where(x => x.Opt != null).ToList();

            for (Int32 i = 0; i < args_.Length; i++)
            {
                var match = props.FirstOrDefault(x => "--" + x.Opt.LongName == args_[i]);
                if (match == null)
                    return fail(props.Select(x => x.Opt), onFail_);

                if (match.Prop.PropertyType == typeof(Boolean))
                {
                    match.Prop.SetValue(options_, true);
                }
                else
                {
                    if (i + 1 >= args_.Length || args_[i + 1].StartsWith("--"))
                        return fail(props.Select(x => x.Opt), onFail_);
                    match.Prop.SetValue(options_, args_[++i]);
                }
            }
            return true;
        }

        private Boolean fail(IEnumerable<OptionAttribute> options_, Action onFail_)
        {
            if (m_settings.HelpWriter != null)
            {
                m_settings.HelpWriter.WriteLine();
                foreach (OptionAttribute opt in options_)
                    m_settings.HelpWriter.WriteLine("  --" + opt.LongName + "\t" + opt.HelpText);
            }
            onFail_();
            return false;
        }
    }
}
