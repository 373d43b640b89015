namespace IxlaVio.Model
{
    // cannot use the normal iclonable because it says it produces a shallow copy. is there a better interface?
    public interface IMakeDeepCopy<T>
    {
        /// <summary>
        /// Returns a copy that shares no mutable state with the original, so a change to either one
        /// leaves the other unaffected.
        /// </summary>
        T MakeDeepCopy();
    }
}
