if (hp <= 0) hp = START_HP;
