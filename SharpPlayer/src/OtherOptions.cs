namespace SharpPlayer
{
    /// <summary>
    /// One named entry of a source's otherOptions JSON; the crop entry serialises as
    /// {"name":"crop","left":0,"top":0,"width":1920,"height":1080}.
    /// </summary>
    public class ObjectOption<T1, T2, T3, T4, T5>
    {
        public T1 name { get; set; }
        public T2 left { get; set; }
        public T3 top { get; set; }
        public T4 width { get; set; }
        public T5 height { get; set; }

        public ObjectOption(T1 name, T2 left, T3 top, T4 width, T5 height)
        {
            this.name = name;
            this.left = left;
            this.top = top;
            this.width = width;
            this.height = height;
        }
    }

    /// <summary>
    /// The otherOptions root, {"options":[...]}.
    /// </summary>
    public class BaseOptions<T>
    {
        public T options { get; set; }

        public BaseOptions(T options)
        {
            this.options = options;
        }
    }
}
