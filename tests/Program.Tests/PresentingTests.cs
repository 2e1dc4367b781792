using ScriptAssistant;
using ScriptAssistant.Documents;

namespace Program.Tests;

public class PresentingTests
{
    /// <summary>
    /// Builds one slide per text, numbered from 1, at a 16:9 aspect ratio.
    /// </summary>
    private static PresentationScript Script(params string[] slideTexts) =>
        new(slideTexts.Select((t, i) => new SlideScript(i + 1, null!, new PlainRichText(t), "Intro")).ToList(), 16.0 / 9);

    [Fact]
    public void Estimate_CountsSpokenWordsPerSlideAndRunsTheTotal()
    {
        // 4 spoken words (the [..] note is not spoken), then 60 words over two paragraphs.
        var script = Script("One two [pause here] three four.",
                            string.Join(" ", Enumerable.Repeat("word", 30)) + "\n" + string.Join(" ", Enumerable.Repeat("word", 30)));

        // At 120 words per minute each word takes half a second, so 4 words give 2 s and 60 words
        // give 30 s.
        RehearsalEstimate estimate = RehearsalEstimator.Estimate(script, 120);

        Assert.Equal(2, estimate.Slides.Count);
        Assert.Equal(TimeSpan.FromSeconds(2), estimate.Slides[0].EstimatedTime);
        Assert.Equal(TimeSpan.FromSeconds(30), estimate.Slides[1].EstimatedTime);
        // Cumulative is the running sum, so the last slide's value equals the total.
        Assert.Equal(TimeSpan.FromSeconds(2), estimate.Slides[0].Cumulative);
        Assert.Equal(TimeSpan.FromSeconds(32), estimate.Slides[1].Cumulative);
        Assert.Equal(TimeSpan.FromSeconds(32), estimate.Total);
    }

    [Fact]
    public void Estimate_ClampsTheRateAndFormatsTimes()
    {
        Assert.Equal(RehearsalEstimator.MinWpm, RehearsalEstimator.ClampWpm(0));
        Assert.Equal(RehearsalEstimator.MaxWpm, RehearsalEstimator.ClampWpm(5000));
        Assert.Equal(150, RehearsalEstimator.ClampWpm(150));
        // An out-of-range rate is clamped inside Estimate too: 60 words at 60 wpm.
        Assert.Equal(TimeSpan.FromMinutes(1), RehearsalEstimator.Estimate(Script(string.Join(" ", Enumerable.Repeat("w", 60))), 1).Total);

        Assert.Equal("0:05", RehearsalEstimator.FormatTime(TimeSpan.FromSeconds(5)));
        Assert.Equal("12:30", RehearsalEstimator.FormatTime(new TimeSpan(0, 12, 30)));
        Assert.Equal("1:05:09", RehearsalEstimator.FormatTime(new TimeSpan(1, 5, 9)));
        // A negative span is shown by its magnitude, without a sign.
        Assert.Equal("0:10", RehearsalEstimator.FormatTime(TimeSpan.FromSeconds(-10)));
    }

    /// <summary>
    /// Split on spaces only, so punctuation stays on the words: "Welcome," is 0, "look" 4, "quick"
    /// 7, "fox;" 9, "lazy" 14, "dog" 15, "home." 18.
    /// </summary>
    private static readonly List<string> Words =
        "Welcome, everyone. Today we look at the quick brown fox; it jumps over the lazy dog and runs home.".Split(' ').ToList();

    private static int Follow(ScriptWordFollower f, string heard) => f.Follow(ScriptWordFollower.WordsOf(heard));

    [Fact]
    public void Follower_MovesWordByWordIgnoringCaseAndPunctuation()
    {
        var f = new ScriptWordFollower(Words);
        // -1 means no word has matched yet.
        Assert.Equal(-1, f.Position);
        Assert.Equal(2, Follow(f, "welcome everyone today"));
        Assert.Equal(4, Follow(f, "We LOOK."));
        // Whisper's non-speech tags and ad libs move nothing.
        Assert.Equal(4, Follow(f, "[BLANK_AUDIO] (coughs) um so yeah"));
    }

    [Fact]
    public void Follower_TakesSkippedWords()
    {
        var f = new ScriptWordFollower(Words);
        f.ResetTo(4);                                  // "...we look"
        Assert.Equal(7, Follow(f, "quick"));           // "at the" skipped: a free skip
        // "lazy" is index 14, seven words past position 7.
        Assert.Equal(7, Follow(f, "lazy"));            // too far alone...
        Assert.Equal(15, Follow(f, "lazy dog"));       // ...but confirmed by the next word
        f.ResetTo(1);
        Assert.Equal(18, Follow(f, "and runs home"));  // a whole passage skipped: three words in a row
    }

    [Fact]
    public void Follower_StaysOnRepeatsAndGoesBackOnRestarts()
    {
        var f = new ScriptWordFollower(Words);
        f.ResetTo(8);                                          // "...quick brown"
        // These are indices 6 to 8, none past the position, so nothing moves.
        Assert.Equal(8, Follow(f, "the quick brown"));         // repeated words: stays
        Assert.Equal(9, Follow(f, "quick brown fox"));         // overlap with the next word: moves on
        Assert.Equal(10, Follow(f, "it"));
        Assert.Equal(2, Follow(f, "welcome everyone today"));  // restart from the top
    }
}
