/*
 * Evaluates a text formula after putting variable values into it: each variable name is replaced
 * case-insensitively by its invariant-culture number, then EvaluateSimple splits the string
 * recursively at operators. There are no parentheses; precedence comes from the order in which
 * operators are searched.
 */
namespace QuateNo.Core.Services.Gbnt;

public sealed class FormulaParser
{
    public double Evaluate(string expression, IReadOnlyDictionary<string, double> variables)
    {
        var expr = expression.Trim();
        foreach (var (key, value) in variables)
            expr = expr.Replace(key, value.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        return EvaluateSimple(expr);
    }

    private static double EvaluateSimple(string expr)
    {
        expr = expr.Replace(" ", "");
        // Tried before any split, so a whole number with an exponent such as "1e-5" is read as one
        // value instead of being cut at its '-'.
        if (double.TryParse(expr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var direct))
            return direct;

        // Addition is split first and at its last occurrence, which makes operators
        // left-associative: "8-3-2" becomes ("8-3") - "2" = 3. Requiring an index above 0 leaves a
        // leading sign to the number parser.
        var addIdx = expr.LastIndexOf('+');
        if (addIdx > 0) return EvaluateSimple(expr[..addIdx]) + EvaluateSimple(expr[(addIdx + 1)..]);
        var subIdx = expr.LastIndexOf('-');
        if (subIdx > 0) return EvaluateSimple(expr[..subIdx]) - EvaluateSimple(expr[(subIdx + 1)..]);
        var mulIdx = expr.LastIndexOf('*');
        if (mulIdx > 0) return EvaluateSimple(expr[..mulIdx]) * EvaluateSimple(expr[(mulIdx + 1)..]);
        var divIdx = expr.LastIndexOf('/');
        if (divIdx > 0) return EvaluateSimple(expr[..divIdx]) / EvaluateSimple(expr[(divIdx + 1)..]);

        // A leftover that is neither a number nor splittable, including an empty string, yields 0
        // rather than an error.
        return 0;
    }
}
