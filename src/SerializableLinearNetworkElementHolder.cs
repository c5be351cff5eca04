using System;

/**
 * NOTE: This is a very weird implementation that is "required" by Unity because it's impossible to do almost anything
 * with Componenets *and* classes that implement interfaces?!?
 * 
 * See https://stackoverflow.com/questions/522789/why-cant-interfaces-be-serializable-in-unity.
 * 
 * This implements getter and setters for the union of the implementers.
 */
[Serializable]
public class SerializableLinearNetworkElementHolder :
        SerializableUnion<ILinearNetworkElementHolder, PathHolder, OffsetPathHolder> { }
