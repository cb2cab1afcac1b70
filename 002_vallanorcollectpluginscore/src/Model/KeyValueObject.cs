namespace vallanor.collect.plugins.core.Model
{
    public class KeyValueObject<TKey, TValue>
    {
        public KeyValueObject()
        {
        }

        public KeyValueObject(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        public TKey Key { get; set; }

        public TValue Value { get; set; }
    }
}
