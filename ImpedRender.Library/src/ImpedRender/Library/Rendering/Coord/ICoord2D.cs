namespace ImpedRender.Library.Rendering.Coord
{
    /// <summary>
    /// A 2D coordinate of any of the coordinate spaces.
    /// </summary>
    public interface ICoord2D
    {
        float X { get; }
        float Y { get; }
    }

    /// <summary>
    /// Vector arithmetic within one coordinate space.
    /// </summary>
    public interface ICoord2D<T> : ICoord2D where T : struct, ICoord2D<T>
    {
        float Length { get; }
        float LengthSquared { get; }
        T Add(T other);
        T Subtract(T other);
        T Multiply(float factor);
        float Dot(T other);
    }
}
