/*
 * What the game asks for when it starts matchmaking: the room code (password) for code rooms, the
 * filter that random rooms must share, the room size and the wager with its currency type.
 */
public class PvPGameConfig
{
    public string password;
    public int roomFilterIndex;
    public int maxPlayer;
    public int bet;
    public int betType;
}
