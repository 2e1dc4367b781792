/*
 * Immutable pair of an integer score and a guessed string, fixed at construction.
 */
namespace BRIVIREN.PowerPoint
{
    public class TitleGuess
    {
        public TitleGuess(int score, string guess)
        {
            Score = score;
            Guess = guess;
        }

        public int Score { get; }
        public string Guess { get; }
    }
}
