/*
 * Represents a framework bundle; it reuses all of Bundle's loading and differs only in its bundle
 * type and in reporting three special slots.
 */
namespace selroRa.Core
{
    public class Framework : Bundle
    {
        public Framework(string frameworkBundlePath)
            : base(frameworkBundlePath)
        { }

        public override BundleType BundleType
        {
            get { return BundleType.Framework; }
        }

        public override int NumberOfSpecialSlots
        {
            get { return 3; }
        }
    }
}
