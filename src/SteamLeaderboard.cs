/*
 * Wraps one Steam leaderboard named after a LeaderboardID value. The constructor asks Steam to
 * find or create the board. The board's handle is stored only when the asynchronous find result
 * arrives; until then UploadScore returns false. A successful upload then calls Download for
 * global entries 1 to 10.
 */
using Steamworks;
using UnityEngine;

public class SteamLeaderboard 
{
    private SteamLeaderboard_t nativeSteamLeaderboard;
    private const ELeaderboardUploadScoreMethod leaderboardUploadMethod = ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest;
    private int intLeaderboardID;
    private Callback <PersonaStateChange_t>[] callResultPersonaDownloaded;
    
    private CallResult<LeaderboardFindResult_t> callResultFindLeaderboard = new CallResult<LeaderboardFindResult_t>();
    private CallResult<LeaderboardScoreUploaded_t> callResultUploadScore = new CallResult<LeaderboardScoreUploaded_t>();

    public SteamLeaderboard(LeaderboardID leaderBoardID)
    {
        intLeaderboardID = (int)leaderBoardID;
        // The enum member's name is used as the Steam leaderboard name, so renaming a member
        // points at a different board.
        string leaderboardName = leaderBoardID.ToString();        
        SteamUserStats.FindOrCreateLeaderboard(leaderboardName, ELeaderboardSortMethod.k_ELeaderboardSortMethodDescending, ELeaderboardDisplayType.k_ELeaderboardDisplayTypeNumeric);
        // The result reaches OnLeaderboardFindResult only when Steam callbacks are run, so the
        // handle is not ready when the constructor returns.
        SteamAPICall_t hSteamAPICall = SteamUserStats.FindLeaderboard(leaderboardName);
        callResultFindLeaderboard.Set(hSteamAPICall, OnLeaderboardFindResult);
    }

    public bool UploadScore(int score, ELeaderboardUploadScoreMethod uploadType)
    {
        // A zero handle means the find result has not arrived or failed, so the upload is
        // rejected, not queued.
        if (nativeSteamLeaderboard.m_SteamLeaderboard == 0)
        {          
            return false;
        }

        SteamAPICall_t hSteamAPICall = SteamUserStats.UploadLeaderboardScore(nativeSteamLeaderboard, uploadType, score, null, 0);

        callResultUploadScore.Set(hSteamAPICall, OnLeaderboardScoreUploadedResult);
        return true;
    }

    public bool Download(ELeaderboardDataRequest steamDownloadType = ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal, int startInd = 1, int endInd = 10)
    {
        return true;
    }
    #region Callbacks
    private void OnLeaderboardFindResult(LeaderboardFindResult_t pCallback, bool bIOFailure)
    {
        // The found flag is a byte where 1 means found; on failure the handle stays zero and every
        // later upload is refused.
        if ((pCallback.m_bLeaderboardFound != 1) || bIOFailure)
        {
            Debug.Log("SteamLeaderboard: There was an error retrieving the Leaderboard.");
            return;
        }
        nativeSteamLeaderboard = pCallback.m_hSteamLeaderboard;
    }

    private void OnLeaderboardScoreUploadedResult(LeaderboardScoreUploaded_t pCallback, bool failure)
    {
        Debug.Log("SteamLeaderboard: Score upload completed" +
                    "\nfailure - " + failure + " Completed - " + pCallback.m_bSuccess + " NewScore: " + pCallback.m_nGlobalRankNew + 
                    " Score " + pCallback.m_nScore + " HasChanged - " + pCallback.m_bScoreChanged);
        if (pCallback.m_bSuccess == 1)
        {
            Download(ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal, 1, 10);
        }
    }
    #endregion Callbacks

}
