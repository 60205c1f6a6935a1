using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CommandLine;

namespace WindowsShared.CommandLine
{
    /// <summary>
    /// Parses verbs with CommandLineParser; help and errors go to the given writer.
    /// </summary>
    public static class WindowsCommandLineParser
    {
        public static WindowsParser<object> Parse<T1, T2>(IEnumerable<string> args, TextWriter helpWriter)
        {
            return Parse(args, helpWriter, typeof(T1), typeof(T2));
        }

        public static WindowsParser<object> Parse<T1, T2, T3, T4, T5>(IEnumerable<string> args, TextWriter helpWriter)
        {
            return Parse(args, helpWriter, typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5));
        }

        private static WindowsParser<object> Parse(IEnumerable<string> args, TextWriter helpWriter, params Type[] types)
        {
            var parser = new Parser(settings => settings.HelpWriter = helpWriter);
            var verbs = types.Select(type => type.GetCustomAttribute<VerbAttribute>().Name).ToList();
            return new WindowsParser<object>(arguments => parser.ParseArguments(arguments, types), args.ToList(), verbs);
        }
    }

    /// <summary>
    /// A command line whose first argument is no verb (none, or an option such as "-c") is parsed as
    /// the first verb given to the parser.
    /// </summary>
    public class WindowsParser<T>
    {
        private static readonly string[] BuiltInVerbs = { "--help", "--version" };

        private readonly Func<IEnumerable<string>, ParserResult<T>> _parse;
        private readonly List<string> _args;
        private readonly List<string> _verbs;

        public WindowsParser(Func<IEnumerable<string>, ParserResult<T>> parse, List<string> args, List<string> verbs)
        {
            _parse = parse;
            _args = args;
            _verbs = verbs;
        }

        public TResult MapResultWithFirstIfNoVerb<T1, T2, TResult>(Func<T1, TResult> parsedFunc1, Func<T2, TResult> parsedFunc2,
            Func<IEnumerable<Error>, TResult> notParsedFunc)
        {
            return Map(value => value switch
            {
                T1 options => parsedFunc1(options),
                T2 options => parsedFunc2(options),
                _ => throw new InvalidOperationException($"Unexpected options type '{value.GetType()}'")
            }, notParsedFunc);
        }

        public TResult MapResultWithFirstIfNoVerb<T1, T2, T3, T4, T5, TResult>(Func<T1, TResult> parsedFunc1, Func<T2, TResult> parsedFunc2,
            Func<T3, TResult> parsedFunc3, Func<T4, TResult> parsedFunc4, Func<T5, TResult> parsedFunc5,
            Func<IEnumerable<Error>, TResult> notParsedFunc)
        {
            // A derived options type is matched before its base (PlapBackwardCompatibilityOptions
            // derives from PlapOptions).
            return Map(value => value switch
            {
                T1 options when value.GetType() == typeof(T1) => parsedFunc1(options),
                T2 options when value.GetType() == typeof(T2) => parsedFunc2(options),
                T3 options when value.GetType() == typeof(T3) => parsedFunc3(options),
                T4 options when value.GetType() == typeof(T4) => parsedFunc4(options),
                T5 options when value.GetType() == typeof(T5) => parsedFunc5(options),
                _ => throw new InvalidOperationException($"Unexpected options type '{value.GetType()}'")
            }, notParsedFunc);
        }

        private TResult Map<TResult>(Func<T, TResult> parsedFunc, Func<IEnumerable<Error>, TResult> notParsedFunc)
        {
            var noVerb = _args.Count == 0 || (_args[0].StartsWith("-") && !_verbs.Contains(_args[0]) && !BuiltInVerbs.Contains(_args[0]));
            var result = _parse(noVerb ? new[] { _verbs[0] }.Concat(_args) : _args);
            return result is Parsed<T> parsed ? parsedFunc(parsed.Value) : notParsedFunc(((NotParsed<T>)result).Errors);
        }
    }
}
