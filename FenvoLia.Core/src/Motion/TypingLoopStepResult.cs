namespace FenvoLia.Core.Motion;

/// <summary>打鍵ループの 1 ステップ結果（frame/displayFrame/rate/stopped/settling）。</summary>
public readonly record struct TypingLoopStepResult(
    double Frame,
    int DisplayFrame,
    double Rate,
    bool Stopped,
    bool Settling,
    TypingLoopPhase LoopPhase = TypingLoopPhase.Typing);
