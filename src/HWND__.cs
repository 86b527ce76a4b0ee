// The native window-handle struct of the Windows headers, which the native caller passes as HWND__*.
public struct HWND__
{
    public int unused;
}
