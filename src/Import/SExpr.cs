using System.Globalization;
using System.Text;

namespace AntennaCore.Import;

/// <summary>
/// One node of a KiCad S-expression file: an atom (a bare word or a quoted string) or a list.
/// </summary>
public sealed class SExpr
{
	private readonly string? _atom;
	private readonly List<SExpr> _items = new();

	private SExpr(string? atom) => _atom = atom;

	/// <summary>Every child of a list, the head atom first; empty for an atom.</summary>
	public IReadOnlyList<SExpr> Items => _items;

	/// <summary>The first atom of a list, e.g. "segment" for (segment ...); null otherwise.</summary>
	public string? Head => _items.Count > 0 ? _items[0]._atom : null;

	/// <summary>The atom children after the head, as text.</summary>
	public IEnumerable<string> Atoms => _items.Skip(1).Select(i => i._atom).OfType<string>();

	/// <summary>The first child list with this head, or null.</summary>
	public SExpr? this[string name] => _items.FirstOrDefault(i => i.Head == name);

	/// <summary>Every child list with this head.</summary>
	public IEnumerable<SExpr> All(string name) => _items.Where(i => i.Head == name);

	/// <summary>The atom at index i (the head is 0) as text, or null.</summary>
	public string? S(int i) => i >= 0 && i < _items.Count ? _items[i]._atom : null;

	/// <summary>The atom at index i as an invariant-culture number, or the fallback.</summary>
	public double D(int i = 1, double fallback = 0) =>
		double.TryParse(S(i), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

	/// <summary>Reads the one list the text holds.</summary>
	public static SExpr Parse(string text)
	{
		int pos = 0;
		SkipSpace(text, ref pos);
		if (pos >= text.Length || text[pos] != '(') throw new InvalidDataException("not an S-expression: it does not start with '('");
		var root = ReadList(text, ref pos);
		SkipSpace(text, ref pos);
		if (pos < text.Length) throw new InvalidDataException($"unexpected text after the closing ')' at offset {pos}");
		return root;
	}

	private static SExpr ReadList(string text, ref int pos)
	{
		var list = new SExpr(null);
		pos++; // '('
		while (true)
		{
			SkipSpace(text, ref pos);
			if (pos >= text.Length) throw new InvalidDataException("unbalanced parentheses: the text ends inside a list");
			char c = text[pos];
			if (c == ')') { pos++; return list; }
			if (c == '(') list._items.Add(ReadList(text, ref pos));
			else if (c == '"') list._items.Add(new SExpr(ReadString(text, ref pos)));
			else
			{
				int start = pos;
				while (pos < text.Length && !char.IsWhiteSpace(text[pos]) && text[pos] is not ('(' or ')' or '"')) pos++;
				list._items.Add(new SExpr(text[start..pos]));
			}
		}
	}

	private static string ReadString(string text, ref int pos)
	{
		var sb = new StringBuilder();
		pos++; // opening quote
		while (pos < text.Length && text[pos] != '"')
		{
			char c = text[pos++];
			if (c == '\\' && pos < text.Length)
			{
				c = text[pos++];
				c = c switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => c };
			}
			sb.Append(c);
		}
		if (pos >= text.Length) throw new InvalidDataException("unterminated string");
		pos++; // closing quote
		return sb.ToString();
	}

	private static void SkipSpace(string text, ref int pos)
	{
		while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
	}
}
