namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// One property the owner offers the host: each value set reaches the host through the
    /// owner's property-change tracker.
    /// </summary>
    public class SOLNOTECProperty<T>
    {
        private readonly ICPLLCOwner _owner;
        private T _value;

        /// <summary>
        /// definition describes the property to the host (label, help, read-only, ranges); the
        /// host stand-in reads only its value, so it is not kept.
        /// </summary>
        public SOLNOTECProperty(ICPLLCOwner owner, string key, params object[] definition)
        {
            _owner = owner;
            Key = key;
            // Published at once, so the host knows the property before its first value.
            _owner?.Base?.PropertyChangeTracker.SetValue(Key, _value);
        }

        public string Key { get; }

        public T Value
        {
            get
            {
                return _value;
            }

            set
            {
                _value = value;
                _owner?.Base?.PropertyChangeTracker.SetValue(Key, value);
            }
        }
    }
}
