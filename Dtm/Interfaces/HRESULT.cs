/*
 * Named integer result codes zero to four, kept as static read-only fields.
 */
namespace Interfaces
{
    class HRESULT
    {
        public static readonly int
            S_OK = 0,
            S_FALSE = 1,
            E_NOTIMPL = 2,
            E_INVALIDARG = 3,
            E_FAIL = 4;
    }

}
