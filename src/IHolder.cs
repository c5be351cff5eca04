/// <summary>
/// Exposes the element a holder wraps, as an untyped object.
/// </summary>
public interface IHolder {
        object ElementObject { get; }
    }
