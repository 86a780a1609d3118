// Stand-in for the agent's framework: a true / false / unknown setting value.
namespace dradaria.agent.framework
{
    public struct TriState
    {
        public static readonly TriState UnknownState = new TriState(null);

        private readonly bool? value;

        private TriState(bool? value)
        {
            this.value = value;
        }

        /// <summary>
        /// The stored form: "True", "False" or "Unknown".
        /// </summary>
        public string Serialized => value.HasValue ? value.ToString() : "Unknown";

        public static implicit operator TriState(bool value) => new TriState(value);

        /// <summary>
        /// An unknown state reads as false.
        /// </summary>
        public static implicit operator bool(TriState state) => state.value == true;

        public static bool operator ==(TriState left, TriState right) => left.value == right.value;

        public static bool operator !=(TriState left, TriState right) => left.value != right.value;

        public override bool Equals(object obj) => obj is TriState other && other.value == value;

        public override int GetHashCode() => value.GetHashCode();
    }
}
