/// <summary>
/// Stands for the class that the Input System generates from the project's input actions; nothing
/// calls a member of it yet.
/// </summary>
public class PlayerInputDriver
{
}
