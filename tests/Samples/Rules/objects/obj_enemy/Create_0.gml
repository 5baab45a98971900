event_inherited();
alarm[0] = 30;
alarm[1] = 30;
event_user(2);
