hp = START_HP;
side = Team.Blue;
