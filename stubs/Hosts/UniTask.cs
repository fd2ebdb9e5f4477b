// Stand-in for UniTask (Cysharp.Threading.Tasks): only the completed task the mod hands back.
namespace Cysharp.Threading.Tasks
{
    public readonly struct UniTask
    {
        public static UniTask CompletedTask => default;
    }
}
