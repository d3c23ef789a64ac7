namespace BfLauncher
{
  /// <summary>
  /// 更新檔：一個 download&lt;Ver&gt;.zip 帶來的遊戲版本。
  /// </summary>
  public class Patch
  {
    public int Ver;

    public Patch(int ver)
    {
      Ver = ver;
    }
  }
}
