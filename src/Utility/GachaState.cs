/*
 * Three states: ShowRound1 is 0, ShowRound2 1 and Closed 2.
 */
namespace Utility {

    public enum GachaState {
        ShowRound1, ShowRound2, Closed
    }
}
