using System;
using System.Globalization;

namespace ManicTime.Storage
{
    /// <summary>
    /// A sequence number with a random part. Two values with the same number and another random
    /// part come from histories that have diverged.
    /// </summary>
    public class RandomSequence
    {
        public int Sequence { get; }
        public int Random { get; }

        public RandomSequence(int sequence, int random)
        {
            Sequence = sequence;
            Random = random;
        }

        public string Format()
        {
            return Sequence.ToString(CultureInfo.InvariantCulture) + "-" + Random.ToString("x8", CultureInfo.InvariantCulture);
        }

        public static RandomSequence Parse(string value)
        {
            if (value == null)
            {
                return null;
            }

            var parts = value.Split('-');
            if (parts.Length != 2)
            {
                throw new FormatException($"Invalid random sequence '{value}'.");
            }

            return new RandomSequence(
                int.Parse(parts[0], CultureInfo.InvariantCulture),
                int.Parse(parts[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        }

        public override bool Equals(object obj)
        {
            return obj is RandomSequence other && other.Sequence == Sequence && other.Random == Random;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Sequence, Random);
        }

        public override string ToString()
        {
            return Format();
        }
    }
}
