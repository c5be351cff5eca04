/// <summary>
/// Internal contract for an object keeping a settable, untyped holder reference.
/// </summary>
internal interface IHolderObserver {
    object Holder { get; set; }
}
