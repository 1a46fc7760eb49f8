namespace ZalvoTia;

public partial class App
{
}
