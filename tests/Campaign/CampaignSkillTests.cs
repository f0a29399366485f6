using System;
using Xunit;

namespace Tests
{
	public class CampaignSkillTests : IDisposable
	{
		public CampaignSkillTests() { CampaignRig.Reset(); }
		public void Dispose() { UnityEngine.StandIn.Player.Reset(); }

		[Fact]
		public void ASkillBoughtForTheChosenGeneralIsWhatTheMissionScriptGets()
		{
			CampaignRig.Add<Multiplayer>();
			var meta = CampaignRig.Add<MetaGame>();
			var profile = CampaignRig.Add<PlayerProfile>();
			var mission = CampaignRig.Add<Mission>();
			meta.currentCampagin = Campaign.Allied;
			meta.currentMission = Missions.AL02;

			// The general panel holds the campaign's skills, one block of maxSkill per general; accepting saves them and the general.
			var campaignSkills = new int[profile.maxSkill * profile.maxGeneralType];
			campaignSkills[(int)GeneralType.Support * profile.maxSkill + (int)SkillType.ExtraMagazine] = 1;
			profile.SaveSkillsFromGeneralUI(campaignSkills);
			profile.SetGeneral(GeneralType.Support);

			Assert.Equal(GeneralType.Support, mission.GetSelectedGeneral());
			Assert.True(mission.GotSkill(SkillType.ExtraMagazine));
			Assert.False(mission.GotSkill(SkillType.ArmyTelemeter));
			Assert.False(profile.IsSkillAvaliable(PlayerId.Player2, SkillType.ExtraMagazine));   // offline only Player1 has skills

			profile.SetGeneral(GeneralType.Tank);
			Assert.False(mission.GotSkill(SkillType.ExtraMagazine));

			// The choice belongs to the campaign: the German campaign keeps its own general and skills.
			meta.currentCampagin = Campaign.German;
			profile.InitGeneral();
			Assert.NotEqual(GeneralType.Support, profile.GetSelectedGeneral());
			meta.currentCampagin = Campaign.Allied;
			profile.SetGeneral(GeneralType.Support);
			Assert.True(mission.GotSkill(SkillType.ExtraMagazine));

			// Skills are never available in GE01; the debug modes All and None override the tree.
			meta.currentMission = Missions.GE01;
			Assert.False(mission.GotSkill(SkillType.ExtraMagazine));
			meta.currentMission = Missions.AL02;
			profile.skillsModeDebug = DebugSettings.SkillMode.None;
			Assert.False(mission.GotSkill(SkillType.ExtraMagazine));
			profile.skillsModeDebug = DebugSettings.SkillMode.All;
			Assert.True(mission.GotSkill(SkillType.ArmyTelemeter));
		}
	}
}
