namespace Selrinor
{
    public static class Objects
    {
        // Two nulls are equal; otherwise Equals decides.
        public static bool AreEqual(object a, object b)
        {
            return a == null ? b == null : a.Equals(b);
        }
    }
}
