namespace ManicTime.Storage
{
    public static class RandomSequenceExtensions
    {
        /// <summary>
        /// The following number with a new random part; an extension so that a missing (null)
        /// sequence gives the first one.
        /// </summary>
        public static RandomSequence Next(this RandomSequence sequence)
        {
            return new RandomSequence((sequence?.Sequence ?? 0) + 1, System.Random.Shared.Next());
        }
    }
}
