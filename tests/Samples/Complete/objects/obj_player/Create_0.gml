hp = 3;
