namespace DrameDor.Views
{
    // This enum is used to determine which resizing behaviour
    // to apply to the shape given various user mouse interactions
    internal enum Handle
    {
        /// <summary>
        /// Left and Right resize one edge of the shape, while Middle moves the whole shape.
        /// </summary>
        Left,
        Right,
        Middle
    }
}
