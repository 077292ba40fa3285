namespace NorneRia
{
    /// <summary>외부 프로그램·스크립트 실행 결과. Output은 null이 아니다.</summary>
    public class CmdResult
    {
        public bool Ok;
        public string Output = string.Empty;
        public int ExitCode = -1;
    }
}
