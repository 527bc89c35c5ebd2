namespace Renmenia.Globals
{
    // The prompts PromptCooldown spaces out; the name is part of each registry key.
    enum PromptKind { Rating, Email }
}
