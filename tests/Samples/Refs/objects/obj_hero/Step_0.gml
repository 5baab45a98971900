if (hp <= 0) hp = START_HP;
if (hp > 0) { last_hp = hp; }
