// Stand-in for the ALBELOR framework's CSS builder (ALBELOR.CSS): style classes, rules and the
// page's stylesheet, with one helper per CSS property that RichDoc uses.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using ALBELOR.UI.React;

namespace ALBELOR.CSS;

public record Declaration(string Property, string Value)
{
    public override string ToString() => $"{Property}:{Value}";
}

public record Rule(string Selector, List<Declaration> Declarations)
{
    public override string ToString() => $"{Selector}{{{string.Join(";", Declarations)}}}";
}

public record Keyframes(Style Name, Rule[] Rules)
{
    public override string ToString() => $"@keyframes {Name}{{{string.Concat(Rules)}}}";
}

public static class DOM
{
    static readonly HashSet<Type> Registered = [];

    /// <summary>Every rule registered so far, in order: the page's stylesheet.</summary>
    public static List<string> StyleSheet { get; } = [];

    /// <summary>
    /// Once per type: names each null static Style field of T "{Type}_{Field}", then adds the rules
    /// of T's Rule[] and Keyframes properties to the stylesheet. T's static constructor runs first,
    /// so a T that registers itself there is named before any other thread reads its styles; no lock
    /// is held meanwhile, as T's rules may start another style class's constructor.
    /// </summary>
    public static void RegisterStyles<T>()
    {
        RuntimeHelpers.RunClassConstructor(typeof(T).TypeHandle);
        lock (Registered)
            if (!Registered.Add(typeof(T))) return;
        foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            if (field.FieldType == typeof(Style) && field.GetValue(null) == null)
                field.SetValue(null, new Style($"{typeof(T).Name}_{field.Name}"));
        object styles = Activator.CreateInstance(typeof(T), true)!;
        List<string> rules = [];
        foreach (PropertyInfo property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            object? value = property.GetValue(styles);
            if (value is Rule[] ruleSet) rules.AddRange(ruleSet.Select(rule => rule.ToString()));
            else if (value is Keyframes keyframes) rules.Add(keyframes.ToString());
        }
        lock (Registered)
            StyleSheet.AddRange(rules);
    }

    public static Rule[] RuleSet(params Rule[] rules) => rules;

    /// <summary>A rule for the style's class; a style given as a part adds its declarations.</summary>
    public static Rule Def(Style style, params object[] parts)
    {
        Rule rule = Def($".{style}", parts);
        style.Declarations = rule.Declarations;
        return rule;
    }

    public static Rule Def(string selector, params object[] parts) =>
        new(selector, parts.SelectMany(part => part is Style style ? style.Declarations : [(Declaration)part]).ToList());

    public static Keyframes Keyframes(Style name, params Rule[] rules) => new(name, rules);

    static Declaration Property(string value, [CallerMemberName] string name = "") =>
        new(Regex.Replace(name, "(?<!^)[A-Z]", "-$0").ToLowerInvariant(), value);

    public static Declaration Outline(string value) => Property(value);
    public static Declaration OutlineOffset(string value) => Property(value);
    public static Declaration Opacity(string value) => Property(value);
    public static Declaration PointerEvents(string value) => Property(value);
    public static Declaration Transition(string value) => Property(value);
    public static Declaration Display(string value) => Property(value);
    public static Declaration Padding(string value) => Property(value);
    public static Declaration ZIndex(string value) => Property(value);
    public static Declaration Position(string value) => Property(value);
    public static Declaration Top(string value) => Property(value);
    public static Declaration Left(string value) => Property(value);
    public static Declaration Bottom(string value) => Property(value);
    public static Declaration MarginBottom(string value) => Property(value);
    public static Declaration TransformOrigin(string value) => Property(value);
    public static Declaration Animation(string value) => Property(value);
    public static Declaration TextDecoration(string value) => Property(value);
}
