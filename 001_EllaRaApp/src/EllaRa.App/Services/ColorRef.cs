namespace EllaRa.App.Services;

// DWM 认的 COLORREF：0x00BBGGRR，低字节是红。
// DwmSetWindowAttribute 的颜色属性（标题栏、标题字、边框）都按这个排布收一个 int。
public static class ColorRef
{
    public static int From(byte r, byte g, byte b) => r | (g << 8) | (b << 16);
}
