namespace AutoDeployKit;

/// <summary>A combo box item: the value it stands for and the text it shows (DisplayMemberPath "Text").</summary>
public sealed class Choice<T>
{
    public Choice(T value, string text)
    {
        Value = value;
        Text = text;
    }

    public T Value { get; }
    public string Text { get; }

    public override string ToString() => Text;
}
