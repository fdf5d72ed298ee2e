using System.Text.RegularExpressions;
using dalviNo.Helper;
using Xunit;

namespace dalviNo.Tests;

public class RegexAndUriHelperTests
{
	[Theory]
	[InlineData("192.168.1.10", Pattern.IPAddress, true)]
	[InlineData("255.0.0.255", Pattern.IPAddress, true)]
	[InlineData("256.1.1.1", Pattern.IPAddress, false)]
	[InlineData("10.0.1", Pattern.IPAddress, false)]
	[InlineData("10.0.0.1x", Pattern.IPAddress, false)]
	[InlineData("ABCdef", Pattern.OnlyLetters, true)]
	[InlineData("ABC1", Pattern.OnlyLetters, false)]
	[InlineData("0123", Pattern.OnlyNumeric, true)]
	[InlineData("12a", Pattern.OnlyNumeric, false)]
	public void MatchesRegex_AcceptsOnlyTheWholePattern(string text, Pattern pattern, bool expected)
	{
		Assert.Equal(expected, RegexHelper.MatchesRegex(text, pattern, RegexOptions.None));
	}

	[Fact]
	public void GetAllURLs_FindsTheLinksOfAnHtmlBodyWithoutDelimitersOrPunctuation()
	{
		string body = """<p>Join: <a href="https://teams.example/l/meetup-join/19%3ameeting?context=%7b%7d">here</a>, or see https://example.org/info.</p>""";

		Assert.Equal(["https://teams.example/l/meetup-join/19%3ameeting?context=%7b%7d", "https://example.org/info"],
			RegexHelper.GetAllURLs(body).Select(m => m.Value));
	}

	[Fact]
	public void BuildUri_AppendsTheEscapedParametersAndSetsThePort()
	{
		Assert.Equal("https://login.example/oauth/authorize?response_type=code&redirect_uri=http%3A%2F%2Flocalhost%3A5000%2Fcb&scope=offline_access%20User.Read",
			UriHelper.BuildUri("https://login.example/oauth/authorize",
				[new("response_type", "code"), new("redirect_uri", "http://localhost:5000/cb"), new("scope", "offline_access User.Read")]));

		Assert.Equal("https://graph.example/me/events?%24top=10&%24skip=20",
			UriHelper.BuildUri("https://graph.example/me/events?%24top=10", [new("$skip", "20")]));

		Assert.Equal("http://localhost:8080/api/v2/users/me", UriHelper.BuildUri("http://localhost/api/v2/users/me", [], 8080));
	}
}
