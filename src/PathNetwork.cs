/// <summary>
/// Binds the generic single-type network base to PathHolder and Path, passing itself as the third
/// type argument.
/// </summary>
public class PathNetwork : NetworkOfOneType<PathHolder, Path, PathNetwork> {}
