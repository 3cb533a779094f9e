/*
 * Checks the text catalog in two ways. The first test switches TextCatalog.Language between
 * English and Turkish and compares a translated state name and a formatted count string. The
 * second scans the project sources for T and F calls with literal keys and requires each key to
 * have an English entry with the same placeholder indices. The language is process-wide state, so
 * the class runs in a collection with parallelization disabled.
 */
using System.Text.RegularExpressions;
using RIFT.Core;
using Xunit;

namespace RIFT.Tests;

// TextCatalog.Language is process-wide and other tests read Turkish messages, so this class runs alone.
[CollectionDefinition("Catalog", DisableParallelization = true)]
public class CatalogCollection;

[Collection("Catalog")]
public class CatalogTests
{
    [Fact]
    public void EnglishComesFromTheEmbeddedCatalogAndTurkishReturns()
    {
        // The finally sets the language back to Turkish even if an assertion fails, so other tests
        // still read Turkish messages.
        try
        {
            TextCatalog.Language = "en";
            Assert.Equal("Cancelled", new TransferJob { State = TransferState.Cancelled }.StateText);
            // The Turkish text is the lookup key, and N0 follows the catalog language: 1234
            // becomes 1,234 in English and 1.234 in Turkish.
            Assert.Equal("1,234 items · 2 selected", TextCatalog.F("{0:N0} öğe · {1:N0} öğe seçili", 1234, 2));
            TextCatalog.Language = "tr";
            Assert.Equal("İptal edildi", new TransferJob { State = TransferState.Cancelled }.StateText);
            Assert.Equal("1.234 öğe · 2 öğe seçili", TextCatalog.F("{0:N0} öğe · {1:N0} öğe seçili", 1234, 2));
        }
        finally { TextCatalog.Language = "tr"; }
    }

    [Fact]
    public void EverySourceLiteralHasAnEntryWithItsPlaceholders()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "RIFT.slnx"))) root = root.Parent!;
        // Matches T( or F( preceded by TextCatalog. or by a character that is neither a word
        // character nor a dot, so other.T( or MyF( are skipped. It captures a plain string
        // literal, escapes included, that is followed by a comma or a closing parenthesis.
        var call = new Regex("""(?:TextCatalog\.|[^\w.])[TF]\(\s*"((?:[^"\\]|\\.)*)"\s*[,)]""");
        // Reduces a string to its sorted, distinct placeholder indices, so "{1:N0} of {0}" and
        // "{0} {1}" both give "0,1".
        var placeholders = (string s) => string.Join(",", Regex.Matches(s, @"\{(\d+)").Select(m => m.Groups[1].Value).Distinct().Order());
        var missing = new List<string>();
        var count = 0;
        // GetFiles does not recurse, so only the .cs files lying directly in each folder under src
        // are read.
        foreach (var file in root.GetDirectories("src").SelectMany(d => d.GetDirectories()).SelectMany(d => d.GetFiles("*.cs")))
            foreach (Match m in call.Matches(File.ReadAllText(file.FullName)))
            {
                // Unescape turns source escapes such as \n back into the runtime text the catalog
                // is keyed by.
                var key = Regex.Unescape(m.Groups[1].Value);
                count++;
                if (!TextCatalog.English.TryGetValue(key, out var english) || placeholders(key) != placeholders(english)) missing.Add(file.Name + ": " + key);
            }
        // The lower bound keeps an empty missing list from passing when the scan matched nothing.
        Assert.True(count > 400);
        Assert.Empty(missing);
    }
}
