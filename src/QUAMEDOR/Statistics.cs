namespace QUAMEDOR
{
    /// <summary>
    /// Statistic category codes. They are all negative and not contiguous, so compare against the
    /// constants rather than using them as indexes or ranges.
    /// </summary>
    public class Statistics
    {
        public const int Talent = -1; //天賦
        public const int Self_Harm = -2; //自殘
        public const int Damage_Reduction = -3;//減傷
        public const int Increase_Damage = -4;//增加傷害
        public const int Increase_Heal = -5;//增加治療
        public const int Decrease_Heal = -6;//減少治療
        public const int Enemy_Energy_Decrease = -7;//敵方減能
        public const int Self_Energy_Increase = -8;//增加能量
        public const int Control = -9;//控制
        public const int Invincible = -10; //無敵
        public const int Dispel = -12;//驅散
        public const int Board = -13; //棋盤攻擊次數
        public const int Create_Card = -14; //創建卡片
        public const int Miss = -16; //Miss
        public const int Interrupt = -20; //打斷
        public const int Board_Cover = -22;//棋盤覆蓋
        public const int Taunt = -23;//嘲諷
        public const int Armor_Increase = -24;//增加堅韌
        public const int Armor_Decrease = -25;//減少堅韌
        public const int Shield_Increase = -26;//增加屏障
        public const int Shield_Decrease = -27;//減少屏障
    }
}
