event_inherited();
hp = 10;
