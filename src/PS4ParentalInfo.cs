using Sony.NP.NpUtils;
using Sony.PS4.Dialog;


public class PS4ParentalInfo
{
    public int? Age;       
    public bool? ChatRestriction;   
    public bool? UGCRestriction;  
    public bool ParentalDataReceived;
    bool shouldSowChatRestrictionMsgDialog = true;

    public PS4ParentalInfo(int UserID)
    {
        ParentalDataReceived = false;
    }

    public void SetParentalData(GetParentalControlInfoResponse response)
    {
        Age = response.Age;
        ChatRestriction = response.ChatRestriction;
        UGCRestriction = response.UGCRestriction;
        ParentalDataReceived = true;

        if (true == ChatRestriction)
        {
            MetaGame.instance.chatEnabled = false;
#if UNITY_PS4 && !UNITY_EDITOR
            if (shouldSowChatRestrictionMsgDialog)
            {
                Common.ShowSystemMessage(Common.SystemMessageType.PARENTAL_LEVEL_LIMITED_CHAT, 0);
            }
#endif
        }


        shouldSowChatRestrictionMsgDialog = false;
    }
}
