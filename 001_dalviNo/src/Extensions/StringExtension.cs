/*
 * Fluent helpers that each return the input string with one fixed character appended, so text can
 * be built by chaining calls: "".H().Si() gives "Hi". There is one method for every printable
 * ASCII character from space to tilde, declared in code order. Uppercase letters use the bare
 * letter as the method name and lowercase letters an S prefix. Interpolation renders a null input
 * as empty, so null.Dot() returns "."; each call allocates a new string.
 */
namespace dalviNo.Extensions
{
	public static class StringExtension
	{
		/// <summary>
		/// The char is formatted as its own text, so the result is one character longer than the
		/// input: "ab".Space() is "ab ".
		/// </summary>
		public static string Space(this string s) => $"{s}{' '}";
		public static string Exclamation(this string s) => $"{s}{'!'}";
		/// <summary>
		/// Appends a double quote, which needs no escape inside a char literal.
		/// </summary>
		public static string Quote(this string s) => $"{s}{'"'}";
		public static string Hash(this string s) => $"{s}{'#'}";
		public static string Dollar(this string s) => $"{s}{'$'}";
		public static string Percent(this string s) => $"{s}{'%'}";
		public static string And(this string s) => $"{s}{'&'}";
		/// <summary>
		/// The escaped literal yields a single apostrophe character.
		/// </summary>
		public static string Apostrophe(this string s) => $"{s}{'\''}";
		public static string OpenParantheses(this string s) => $"{s}{'('}";
		public static string CloseParantheses(this string s) => $"{s}{')'}";
		public static string Asteriks(this string s) => $"{s}{'*'}";
		public static string Plus(this string s) => $"{s}{'+'}";
		public static string Comma(this string s) => $"{s}{','}";
		public static string Minus(this string s) => $"{s}{'-'}";
		public static string Dot(this string s) => $"{s}{'.'}";
		public static string Slash(this string s) => $"{s}{'/'}";
		/// <summary>
		/// Digit methods append characters, not numbers: "".One().Zero() gives the two-character
		/// string "10", and "5".Nine() gives "59" rather than a sum.
		/// </summary>
		public static string Zero(this string s) => $"{s}{'0'}";
		public static string One(this string s) => $"{s}{'1'}";
		public static string Two(this string s) => $"{s}{'2'}";
		public static string Three(this string s) => $"{s}{'3'}";
		public static string Four(this string s) => $"{s}{'4'}";
		public static string Five(this string s) => $"{s}{'5'}";
		public static string Six(this string s) => $"{s}{'6'}";
		public static string Seven(this string s) => $"{s}{'7'}";
		public static string Eight(this string s) => $"{s}{'8'}";
		public static string Nine(this string s) => $"{s}{'9'}";
		public static string Colon(this string s) => $"{s}{':'}";
		public static string Semicolon(this string s) => $"{s}{';'}";
		public static string LessThan(this string s) => $"{s}{'<'}";
		public static string Equal(this string s) => $"{s}{'='}";
		public static string GreaterThan(this string s) => $"{s}{'>'}";
		public static string Question(this string s) => $"{s}{'?'}";
		public static string At(this string s) => $"{s}{'@'}";
		/// <summary>
		/// Uppercase A to Z; each method name is the letter it appends.
		/// </summary>
		public static string A(this string s) => $"{s}{'A'}";
		public static string B(this string s) => $"{s}{'B'}";
		public static string C(this string s) => $"{s}{'C'}";
		public static string D(this string s) => $"{s}{'D'}";
		public static string E(this string s) => $"{s}{'E'}";
		public static string F(this string s) => $"{s}{'F'}";
		public static string G(this string s) => $"{s}{'G'}";
		public static string H(this string s) => $"{s}{'H'}";
		public static string I(this string s) => $"{s}{'I'}";
		public static string J(this string s) => $"{s}{'J'}";
		public static string K(this string s) => $"{s}{'K'}";
		public static string L(this string s) => $"{s}{'L'}";
		public static string M(this string s) => $"{s}{'M'}";
		public static string N(this string s) => $"{s}{'N'}";
		public static string O(this string s) => $"{s}{'O'}";
		public static string P(this string s) => $"{s}{'P'}";
		public static string Q(this string s) => $"{s}{'Q'}";
		public static string R(this string s) => $"{s}{'R'}";
		public static string S(this string s) => $"{s}{'S'}";
		public static string T(this string s) => $"{s}{'T'}";
		public static string U(this string s) => $"{s}{'U'}";
		public static string V(this string s) => $"{s}{'V'}";
		public static string W(this string s) => $"{s}{'W'}";
		public static string X(this string s) => $"{s}{'X'}";
		public static string Y(this string s) => $"{s}{'Y'}";
		public static string Z(this string s) => $"{s}{'Z'}";
		public static string OpenBracket(this string s) => $"{s}{'['}";
		/// <summary>
		/// Appends one backslash; the doubled form is only the escape.
		/// </summary>
		public static string BackSlash(this string s) => $"{s}{'\\'}";
		public static string CloseBracket(this string s) => $"{s}{']'}";
		public static string Circumflex(this string s) => $"{s}{'^'}";
		public static string Underscore(this string s) => $"{s}{'_'}";
		public static string Gravis(this string s) => $"{s}{'`'}";
		/// <summary>
		/// Lowercase a to z with an S prefix: "".Sa() gives "a" while "".A() gives "A".
		/// </summary>
		public static string Sa(this string s) => $"{s}{'a'}";
		public static string Sb(this string s) => $"{s}{'b'}";
		public static string Sc(this string s) => $"{s}{'c'}";
		public static string Sd(this string s) => $"{s}{'d'}";
		public static string Se(this string s) => $"{s}{'e'}";
		public static string Sf(this string s) => $"{s}{'f'}";
		public static string Sg(this string s) => $"{s}{'g'}";
		public static string Sh(this string s) => $"{s}{'h'}";
		public static string Si(this string s) => $"{s}{'i'}";
		public static string Sj(this string s) => $"{s}{'j'}";
		public static string Sk(this string s) => $"{s}{'k'}";
		public static string Sl(this string s) => $"{s}{'l'}";
		public static string Sm(this string s) => $"{s}{'m'}";
		public static string Sn(this string s) => $"{s}{'n'}";
		public static string So(this string s) => $"{s}{'o'}";
		public static string Sp(this string s) => $"{s}{'p'}";
		public static string Sq(this string s) => $"{s}{'q'}";
		public static string Sr(this string s) => $"{s}{'r'}";
		public static string Ss(this string s) => $"{s}{'s'}";
		public static string St(this string s) => $"{s}{'t'}";
		public static string Su(this string s) => $"{s}{'u'}";
		public static string Sv(this string s) => $"{s}{'v'}";
		public static string Sw(this string s) => $"{s}{'w'}";
		public static string Sx(this string s) => $"{s}{'x'}";
		public static string Sy(this string s) => $"{s}{'y'}";
		public static string Sz(this string s) => $"{s}{'z'}";
		/// <summary>
		/// The brace is a char literal inside the interpolation hole, so it appends one literal
		/// brace rather than acting as format syntax.
		/// </summary>
		public static string CurlyOpenBracket(this string s) => $"{s}{'{'}";
		public static string Pipe(this string s) => $"{s}{'|'}";
		public static string CurlyCloseBracket(this string s) => $"{s}{'}'}";
		/// <summary>
		/// Appends a tilde, the last character of the covered range.
		/// </summary>
		public static string Lambda(this string s) => $"{s}{'~'}";
	}
}
