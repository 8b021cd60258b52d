/*
 * Table tests for two helpers: ErrorScrubber.Clean masks passwords, server names in network paths
 * and user names in profile paths, and NameMatcher.Score rates how close typed text is to a name.
 */
using VelvoRix.Services;
using VelvoRix.Services.Errors;

namespace VelvoRix.Tests.Core;

public sealed class CoreRulesTests
{
    [Theory]
    [InlineData("Host=srv;Password=Secret1;Database=velvorix", "Host=srv;Password=***;Database=velvorix")]
    [InlineData("Host=srv;Password=\"Se;cret 1\";Database=velvorix", "Host=srv;Password=***;Database=velvorix")]
    [InlineData(@"Нет доступа к \\office\share\base.db", @"Нет доступа к \\***\share\base.db")]
    [InlineData(@"C:\Users\ivanov.a\AppData\x.log", @"C:\Users\***\AppData\x.log")]
    public void Error_text_leaves_without_personal_data(string text, string sent) =>
        Assert.Equal(sent, ErrorScrubber.Clean(text));

    [Theory]
    [InlineData("Toyota", "toyota", 0)]
    [InlineData("Mercedes-Benz", "mercedes benz", 0)]
    [InlineData("Toyota", "toy", 1)]
    [InlineData("Land Cruiser", "cruiser", 2)]
    [InlineData("Тойота", "тайота", 2)]
    [InlineData("Toyota", "mazda", null)]
    public void Name_matches_by_closeness(string name, string typed, int? score) =>
        Assert.Equal(score, NameMatcher.Score(name, typed));
}
