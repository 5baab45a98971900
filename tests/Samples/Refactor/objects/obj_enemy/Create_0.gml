hp = 10;
spawn_enemies(1);
