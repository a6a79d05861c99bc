/*
 * Enumerates the four roles a chat message can carry: system, user, assistant, tool.
 */
namespace Pelbedex.TM1.AI.Chat
{
    public enum ChatRole { System, User, Assistant, Tool }
}
