namespace GenericModule
{
    public static class MetaConfigType
    {
        public const string auto = "auto";
        public const string ini = "ini";
        public const string kvp = "kvp";
        public const string json = "json";
        public const string jsonkvp = "jsonkvp";
        public const string xml = "xml";
        public const string template = "template";
    }
}
