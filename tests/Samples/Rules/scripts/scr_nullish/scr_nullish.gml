var t = undefined;
if (t == undefined) t = 0;
if (t == undefined) t = 0; else t = 1;
